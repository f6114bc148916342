/*
 * Status of one conversion; the main window turns each value into progress text.
 */
namespace Voltaic.Convert
{
    enum ConvStatus
    {
        NOTSTARTED,
        INPROGRESS,
        COMPLETED,
        ERROR,
        USERSTOPPED
    }
}
