/*
 * String constants shared by the client: the device type names and the success and failure
 * response messages.
 */
namespace MiveRel.Service.Client.SYLERIX;

internal class MiverelConstants
{
    public const string MiverelDeviceTypeImageFile = "Image file";
    public const string MiverelDeviceTypeHAImage = "HA Image";
    public const string SuccessResponseMessage = "success";
    public const string OperationFailedResponseMessage = "failed";
}
