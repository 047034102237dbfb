/*
 * xUnit tests that drive visaDiscover and visaSimpleIO through the visa32 calls. Discovery reads
 * its resource list from the VISA_RESOURCES environment variable, and I/O talks to a lanInstrument
 * that listens on a free local port.
 */
using System;
using Agilent.VisaIO;
using Xunit;

public class visaTests
{
    [Fact]
    public void discoverFindsMatchingInstrumentsInOrder(){
        Environment.SetEnvironmentVariable("VISA_RESOURCES",
            "TCPIP0::127.0.0.1::INSTR;GPIB0::22::INSTR;TCPIP0::127.0.0.1::5026::SOCKET;tcpip1::localhost::5026::instr");
        using(visaDiscover discover = new visaDiscover()){
            Assert.True(discover.discover());
            Assert.Equal(2, discover.numberOfInstruments());
            Assert.Equal("TCPIP0::127.0.0.1::INSTR", discover.instrument(0));
            // The lowercase entry is expected too, because matching ignores case.
            Assert.Equal("tcpip1::localhost::5026::instr", discover.instrument(1));
            // An index past the end gives an empty string, not an exception.
            Assert.Equal("", discover.instrument(2));
            discover.SearchPattern = "USB?*INSTR";
            // discover() still returns true when nothing matches, here because no entry starts
            // with USB.
            Assert.True(discover.discover());
            Assert.Equal(0, discover.numberOfInstruments());
        }
    }

    [Fact]
    public void sendThenQueryReadsTheReply(){
        using(visaSimpleIO io = new visaSimpleIO()){
            // listen(0) takes any free port, and the port goes into the resource name as its third
            // part.
            Assert.True(io.open("TCPIP0::127.0.0.1::" + lanInstrument.listen(0) + "::SOCKET"));
            io.sendString("VOLT 2.5\n");
            Assert.Equal("2.5\n", io.queryString("VOLT?\n"));
        }
    }

    [Fact]
    public void failuresAreReported(){
        using(visaSimpleIO io = new visaSimpleIO()){
            Assert.True(io.open("TCPIP0::127.0.0.1::" + lanInstrument.listen(0) + "::SOCKET"));
            // CURR was never stored, so the instrument sends no answer, and the read ends in a
            // timeout that surfaces as an Exception.
            Exception e = Assert.Throws<Exception>(() => io.queryString("CURR?\n"));
            Assert.Contains("Timeout expired", e.Message);
            io.close();
            // Once the session is closed, both sending and querying throw ArgumentException.
            Assert.Throws<ArgumentException>(() => io.sendString("VOLT 1\n"));
            Assert.Throws<ArgumentException>(() => io.queryString("VOLT?\n"));
            // A GPIB name fails to open here, so open reports false instead of throwing.
            Assert.False(io.open("GPIB0::22::INSTR"));
        }
    }
}
