/*
 * Drives the amplifier output over socat pty pairs. Each time its settings change, it reopens the
 * port and sends the transmit VFO frequency in Kenwood, Yaesu or Icom form. It also answers the
 * device's polls. A second test checks that the Yaesu IF reply parses with the OmniRig reader.
 */
using FT710Remote.Cat;
using FT710Remote.OmniRig;
using FT710Remote.Radio;
using FT710Remote.ViewModels;

namespace FT710Remote.Tests.Cat;

public class AmplifierOutputTests
{
    [Fact]
    public void TheTransmitVfoGoesOutInTheChosenProtocolAndTheDevicesPollsAreAnswered()
    {
        var folder = Directory.CreateTempSubdirectory("amplifier").FullName;
        var radio = new RadioService();
        radio.Connect(mock: true);
        using var amplifier = new AmplifierOutputViewModel(radio, Path.Combine(folder, "amplifier-output.json"));

        using (var pty = new PtyPair())
        using (var device = CatLine.Serial(pty.Right))
        {
            // Assigning Settings opens the port and sends the current frequency at once. The mock
            // starts at 14.195 MHz, and Kenwood writes it as eleven digits.
            amplifier.Settings = new AmplifierOutputSettings(true, pty.Left, 9600, AmplifierProtocol.Kenwood, 0x94, Repeat: false);
            Assert.Equal("FA00014195000;", device.Read());
            radio.SetFrequency('a', 14_074_000);
            Assert.Equal("FA00014074000;", device.Read());
            Assert.Equal("ID020;", device.Ask("ID;"));
        }

        using (var pty = new PtyPair())
        using (var device = CatLine.Serial(pty.Right))
        {
            // Each pty pair has its own path, so Port must change with every new pair. Yaesu
            // writes nine digits.
            amplifier.Settings = amplifier.Settings with { Port = pty.Left, Protocol = AmplifierProtocol.Yaesu };
            Assert.Equal("FA014074000;", device.Read());
            // In split the amplifier follows the transmit VFO, B.
            radio.SetSplit(true);
            // With split on, VFO B's 14.21 MHz is sent.
            Assert.Equal("FA014210000;", device.Read());
            Assert.Equal("MD02;", device.Ask("MD0;"));
        }

        using (var pty = new PtyPair())
        using (var device = CatLine.Serial(pty.Right))
        {
            amplifier.Settings = amplifier.Settings with { Port = pty.Left, Protocol = AmplifierProtocol.Icom };
            // Transceive frame to all: 14.210000 MHz as five BCD bytes, lowest first.
            Assert.Equal([0xFE, 0xFE, 0x00, 0x94, 0x00, 0x00, 0x00, 0x21, 0x14, 0x00, 0xFD], device.ReadBytes(11));
            device.Send([0xFE, 0xFE, 0x94, 0xE0, 0x04, 0xFD]);
            // The poll from E0 to 94 with command 04 is answered with the addresses swapped and
            // two data bytes before FD.
            Assert.Equal([0xFE, 0xFE, 0xE0, 0x94, 0x04, 0x01, 0x01, 0xFD], device.ReadBytes(8));
        }

        Assert.StartsWith("SENDING ON", amplifier.Status);
        radio.Disconnect();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TheYaesuIfAnswerIsTheFrameTheProgramsCatReadersTake()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        using var amplifier = new AmplifierOutputViewModel(radio);
        using var pty = new PtyPair();
        using var device = CatLine.Serial(pty.Right);
        amplifier.Settings = new AmplifierOutputSettings(true, pty.Left, 9600, AmplifierProtocol.Yaesu, 0x94, Repeat: false);
        Assert.Equal("FA014195000;", device.Read());

        var frame = device.Ask("IF;");
        // The IF reply must parse to 14.195 MHz, which ties the amplifier's frame layout to the
        // program's own CAT reader.
        Assert.Equal(14_195_000, OmniRigBridge.Parse(new Dictionary<string, string> { ["IF"] = frame })?.Freq);
        radio.Disconnect();
    }
}
