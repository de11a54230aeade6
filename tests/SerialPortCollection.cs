using Xunit;

namespace ThinkGearConnector.Tests
{
    /// <summary>
    /// Tests that open serial ports: the Connector keeps its device state in static fields, so they
    /// run one at a time. Each plays the headset on a pseudo-terminal of the headset stand-in
    /// (Headset.PseudoTerminal, packets from Headset.SessionFile.Encode), linked under its own COM
    /// name in the working folder.
    /// </summary>
    [CollectionDefinition("Serial port", DisableParallelization = true)]
    public class SerialPortCollection
    {
    }
}
