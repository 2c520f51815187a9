/*
 * Names the customer and supplier contact categories and lists them in order.
 */
namespace MiveZo.Constants;

public static class ContactTypes
{
    public const string Customers = "Customers";
    public const string Suppliers = "Suppliers";

    public static IReadOnlyList<string> All { get; } = [Customers, Suppliers];
}
