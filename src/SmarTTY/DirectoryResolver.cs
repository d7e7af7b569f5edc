//Where SmarTTY keeps its own data
public static class DirectoryResolver
{
	//SmarTTY's own SSH key pair, kept in the user's key containers
	public static readonly SshKeyFactory KeyPairProvider = new SshKeyFactory("com.dravidor.smartty.");
}
