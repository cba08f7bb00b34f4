using Google.Protobuf;
using Xunit;

namespace Test {
    public class MessagesTests {

        [Fact]
        public void ForwarderCommRoundTripsDelimited() {
            var sent = new ForwarderComm { DispatchEvent = new DispatchEvent { DispatchType = DispatchType.MetadataRequest } };
            using var stream = new MemoryStream();
            sent.WriteDelimitedTo(stream);
            stream.Position = 0;

            // The parser and the field names come through the descriptor indexes, so a wrong index
            // reads another message or fails.
            var got = (ForwarderComm) ForwarderComm.Descriptor.Parser.ParseDelimitedFrom(stream);
            Assert.Equal(sent, got);
            Assert.Equal("{ \"dispatchEvent\": { \"dispatchType\": \"MetadataRequest\" } }", got.ToString());
        }
    }
}
