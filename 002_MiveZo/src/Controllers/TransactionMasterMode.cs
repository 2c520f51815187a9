/*
 * Operation modes for transaction master screens; the explicit values 0 to 3 keep integer
 * conversions stable.
 */
namespace MiveZo.Controllers;

public enum TransactionMasterMode
{
    Add = 0,
    Edit = 1,
    Delete = 2,
    Cancel = 3
}
