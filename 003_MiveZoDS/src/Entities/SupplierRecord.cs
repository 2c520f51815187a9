/*
 * Immutable supplier details with value equality across all eight fields.
 */
namespace MiveZo.DS.Entities
{
   public sealed record SupplierRecord(
    string RegNo,
    string Name,
    string Address,
    string Phone,
    string Email,
    double Balance,
    string Gstin,
    string State);
}
