/*
 * Feeds raw answer bytes straight into WinDeviceRegistClientCLI.ProcessCommand and checks what it
 * parsed, with no camera or network involved.
 */
using System.Text;
using TalteTia;
using Xunit;

public class ClientTests
{
    [Fact]
    public void IntroduceAnswer_KeepsShortAndLongStringsWhole()
    {
        WinDeviceRegistClientCLI client = new WinDeviceRegistClientCLI();
        string secret = "0123456789abcdef0123456789abcdef";

        // A tab-separated answer with code 101, model, a 16-character serial, a 32-character
        // secret, a key=value field and a flag. Success returns 0, and the test expects the whole
        // strings back.
        Assert.Equal(0, client.ProcessCommand(Encoding.ASCII.GetBytes("101\tSPX-200\tSERIAL-16-CHARS!\t" + secret + "\tserial=SERIAL-16-CHARS!\t1")));

        Assert.Equal(CommandTypes.EVVONIA_CAMERA_COMMAND_INTRODUCE_CHECK_COMPLETE, client.GetLastProcessedCommand());
        Assert.Equal("SPX-200", client.GetModelID());
        Assert.Equal("SERIAL-16-CHARS!", client.GetSerialNo());
        Assert.Equal(secret, client.GetSecret());
        Assert.Equal(CameraActivationState.E_CAMERA_ACTIVATION_ACTIVE, client.GetCameraActivationState());
        client.Dispose();
    }

    [Theory]
    [InlineData("hello")]
    [InlineData("101\tSPX-200")]
    public void UnreadableAnswer_IsAnError(string answer)
    {
        WinDeviceRegistClientCLI client = new WinDeviceRegistClientCLI();

        // Failure is returned as the error code cast to int. "hello" has no fields and
        // "101\tSPX-200" stops after the model. In both cases the last processed command must stay
        // E_COMMAND_NON.
        Assert.Equal((int)CommandTypes.E_COMMAND_ERROR, client.ProcessCommand(Encoding.ASCII.GetBytes(answer)));
        Assert.Equal(CommandTypes.E_COMMAND_NON, client.GetLastProcessedCommand());
        client.Dispose();
    }
}
