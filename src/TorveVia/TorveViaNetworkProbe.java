import java.net.StandardProtocolFamily;
import java.net.UnixDomainSocketAddress;
import java.nio.ByteBuffer;
import java.nio.channels.Selector;
import java.nio.channels.ServerSocketChannel;
import java.nio.channels.SocketChannel;
import java.nio.file.Files;

/**
 * Checks what Java's network layer needs from the folder named by jdk.net.unixdomain.tmpdir: a
 * Unix-domain socket made there, a byte passed across it, and a Selector (which on Windows wakes
 * itself through such a socket). Prints TORVEVIA_NIO_OK; any failure ends it non-zero.
 */
public class TorveViaNetworkProbe {
    public static void main(String[] args) throws Exception {
        try (var server = ServerSocketChannel.open(StandardProtocolFamily.UNIX)) {
            // bind(null) puts the socket file in jdk.net.unixdomain.tmpdir.
            server.bind(null);
            var address = (UnixDomainSocketAddress) server.getLocalAddress();
            try (var client = SocketChannel.open(address); var peer = server.accept(); var selector = Selector.open()) {
                client.write(ByteBuffer.wrap(new byte[] { 42 }));
                var received = ByteBuffer.allocate(1);
                if (peer.read(received) != 1 || received.get(0) != 42) throw new IllegalStateException("The byte did not arrive.");
            } finally {
                Files.deleteIfExists(address.getPath());
            }
        }
        System.out.println("TORVEVIA_NIO_OK");
    }
}
