namespace GALREVAN.OrderService.Business.Payment.Export
{
    public interface IPaymentExportService
    {
    }

    public class PaymentExportService : IPaymentExportService
    {
    }
}
