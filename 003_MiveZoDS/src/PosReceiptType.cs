namespace MiveZo.DS;

/// <summary>Receipt print detail level.</summary>
public enum PosReceiptType
{
    /// <summary>
    /// The numbers are explicit, so stored or passed values keep their meaning if members are
    /// reordered.
    /// </summary>
    Basic = 0,
    Detailed = 1
}
