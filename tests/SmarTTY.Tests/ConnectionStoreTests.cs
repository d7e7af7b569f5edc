/*
 * One test saves SSH settings through one ConnectionStore, finds them through a second, deletes
 * them through the second, and checks that the first sees the deletion.
 */
using System.IO;
using System.Linq;
using System.Threading;
using ManagedLibSSH2;
using VisualTTY;
using Xunit;

public class ConnectionStoreTests
{
    [Fact]
    public void SavedConnection_IsStoredFoundAndDeletedAcrossInstances()
    {
        string host = TestServer.Host + ":" + TestServer.Port;
        string file = Path.Combine(GlobalSettings.DataDirectory, "SavedConnections", TestServer.User + "@" + TestServer.Host + "_" + TestServer.Port + ".sshconnection");
        try
        {
            // Odd password bytes and BypassHostKeyCheck set check what the file keeps.
            var saved = new SSHConnectionSettings { HostName = host, UserName = TestServer.User, AuthenticationType = AuthType.PublicKey, ExplicitKeyFile = TestServer.KeyFile, KeepaliveInterval = 30, EncryptedSavedPassword = new byte[] { 1, 2, 250 }, BypassHostKeyCheck = true };
            var first = new ConnectionStore();
            first.SaveSettings(saved);
            Assert.Equal(file, saved.FileName);
            Assert.True(File.Exists(file));

            var second = new ConnectionStore();
            // Host lookup ignores case.
            SSHConnectionSettings loaded = second.FindConnection(host.ToUpperInvariant(), TestServer.User);
            Assert.NotNull(loaded);
            Assert.True(loaded.IsEquivalentToExceptPassword(saved));
            Assert.Equal(saved.EncryptedSavedPassword, loaded.EncryptedSavedPassword);
            Assert.Equal(file, loaded.FileName);
            // BypassHostKeyCheck is not stored, and FindByHost matches on the host name even with
            // another port.
            Assert.False(loaded.BypassHostKeyCheck);
            Assert.Contains(loaded, second.FindByHost(TestServer.Host + ":1"));
            Assert.Null(second.FindConnection(host, "nobody"));

            Assert.Contains(first.SshConnections, c => c.ToString() == saved.ToString());
            Thread.Sleep(50); // the timestamp file must be newer than the first store's load
            second.DeleteSsh(loaded);
            Assert.False(File.Exists(file));
            // The first instance notices the deletion through the newer timestamp file.
            Assert.DoesNotContain(first.SshConnections, c => c.ToString() == saved.ToString());
        }
        finally
        {
            File.Delete(file);
        }
    }
}
