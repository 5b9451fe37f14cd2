namespace MultiplePayment.Jkopays
{
    /// <summary>
    /// The explicit numbers start at 1, so a default zero value matches no defined kind.
    /// </summary>
    internal enum TradeType
    {
        /// <summary>
        /// 交易
        /// </summary>
        Payment = 1,

        /// <summary>
        /// 取消
        /// </summary>
        Cancel = 2,

        /// <summary>
        /// 退款
        /// </summary>
        Refund = 3,

        /// <summary>
        /// 交易查詢
        /// </summary>
        Inquiry = 4
    }
}
