/*
 * Contract for request types whose Post call yields a ServiceResult.
 */
namespace MultiplePayment.Jkopays
{
    internal interface IRequest
    {
        ServiceResult Post();
    }
}
