/*
 * Declares two licensing enums whose members are numbered from zero.
 */
namespace App.Licensing
{
    enum SlotKind { Primary, Secondary }

    /// <summary>
    /// Low is 0 and Expired is 7, following declaration order.
    /// </summary>
    enum Level { Low, Medium, High, Maximum, Unknown, Valid, Grace, Expired }
}
