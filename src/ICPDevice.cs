using Newtonsoft.Json.Linq;

namespace _norririo.checkout
{
    /// <summary>
    /// A cash register as IotHubClient uses it.
    /// </summary>
    public interface ICPDevice
    {
        JObject Print(JObject jsonTask);

        void setDomain(string address);

        double GetCashSum();

        double GetCashPaymentSum();

        double GetCardPaymentSum();
    }
}
