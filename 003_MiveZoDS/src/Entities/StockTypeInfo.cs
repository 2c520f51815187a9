/*
 * ToString returns only Name, so default text display shows the name.
 */
namespace MiveZo.DS.Entities;

public sealed record StockTypeInfo(string Id, string Name, string Description)
{
    public override string ToString() => Name;
}
