/*
 * Immutable positional record holding one supplier row's text fields and a balance.
 */
namespace MiveZo.DS.Entities;

public sealed record SupplierReportRow(
    string RegNo,
    string Name,
    string Phone,
    string Email,
    string Gstin,
    double Balance);
