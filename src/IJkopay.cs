/*
 * Exposes payment operations to COM clients through a late-bound dispatch interface, where callers
 * can ping, pay, cancel, refund or run an inquiry, and every member returns its result as a
 * string.
 */
using System.Runtime.InteropServices;

namespace MultiplePayment
{
    /// <summary>
    /// The fixed GUID is the interface identity COM clients bind to, so changing it breaks existing
    /// registrations.
    /// </summary>
    [Guid("1B52B639-6C63-4D38-BEF2-E8AE59F591C9")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IJkopay
    {
        string Ping();

        string Pay(string merchantKey, string merchantId, string storeId, string storeName,
                    string gatewayTradeNo, string merchantTradeNo, string posId,
                    string tradeDate, string tradeTime, string cardToken,
                    int tradeAmount, int unRedeem, string remark, string extra1, string extra2);

        /// <summary>
        /// Cancel takes exactly the same parameter list as Pay, including cardToken and unRedeem.
        /// </summary>
        string Cancel(string merchantKey, string merchantId, string storeId, string storeName,
                    string gatewayTradeNo, string merchantTradeNo, string posId,
                    string tradeDate, string tradeTime, string cardToken,
                    int tradeAmount, int unRedeem, string remark, string extra1, string extra2);

        /// <summary>
        /// Refund takes tradeNo in place of cardToken and has no unRedeem parameter.
        /// </summary>
        string Refund(string merchantKey, string merchantId, string storeId, string storeName,
                    string gatewayTradeNo, string merchantTradeNo, string posId,
                    string tradeDate, string tradeTime, string tradeNo,
                    int tradeAmount, string remark, string extra1, string extra2);

        /// <summary>
        /// Inquiry takes inquiryType where the other operations take storeName, and it carries no
        /// amount.
        /// </summary>
        string Inquiry(string merchantKey, string merchantId, string storeId, string inquiryType,
                    string gatewayTradeNo, string merchantTradeNo, string posId,
                    string tradeDate, string tradeTime);
    }
}
