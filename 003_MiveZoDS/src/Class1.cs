/*
 * Declares a class with no members, fields or behaviour.
 */
namespace MiveZo.DS;

public class Class1
{
}
