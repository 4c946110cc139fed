/*
 * Names the four sync actions for an item, valued 0 to 3 in order.
 */
namespace ODSTransactionTranslator
{
    public enum OutlookItemCommand : int
    {
        /// <summary>
        /// Being zero, Keep is the default for an unset command.
        /// </summary>
        Keep,
        Delete,
        Download,
        Upload
    }
}
