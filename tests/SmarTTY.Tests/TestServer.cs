/*
 * Holds the connection details for the test SSH server and proxies, each read from its environment
 * variable when set and otherwise from a fixed default.
 */
using System;
using System.IO;

// The servers tests/sshd.sh starts; each value can be overridden by the same environment variable the script reads.
public static class TestServer
{
    static string Env(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;

    public static string Host => Env("SMARTTY_TEST_HOST", "127.0.0.1");
    /// <summary>
    /// An override that is not an integer makes int.Parse throw when the port is read.
    /// </summary>
    public static int Port => int.Parse(Env("SMARTTY_TEST_SSH_PORT", "2222"));
    public static string User => Env("SMARTTY_TEST_USER", "smartty-test");
    public static string Password => Env("SMARTTY_TEST_PASSWORD", "smartty-test-pw");
    public static string Dir => Env("SMARTTY_TEST_DIR", "/tmp/smartty-test-sshd");
    public static string KeyFile => Path.Combine(Dir, "id_rsa");
    public static string EncryptedKeyFile => Path.Combine(Dir, "id_rsa_enc");
    /// <summary>
    /// The key passphrase and the proxy credentials are constants, not read from the environment.
    /// </summary>
    public const string KeyPassphrase = "smartty-key-pw";
    public static int ProxyPort => int.Parse(Env("SMARTTY_TEST_PROXY_PORT", "8888"));
    public static int ProxyAuthPort => int.Parse(Env("SMARTTY_TEST_PROXY_AUTH_PORT", "8889"));
    public const string ProxyAuth = "proxyuser:proxypw";
}
