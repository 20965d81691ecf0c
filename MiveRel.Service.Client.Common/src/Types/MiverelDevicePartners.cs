namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Represents count of partner devices that are attached.
    /// </summary>
    public class MiverelDevicePartners
    {
        /// <summary>
        /// Holds count of devices that are attached as partners.
        /// </summary>
        public int Count { get; set; }
    }
}
