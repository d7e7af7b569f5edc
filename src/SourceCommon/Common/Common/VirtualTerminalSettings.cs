namespace VisualTTY
{
	//Placeholder declaration so that ISessionContext builds; the owner of GlobalSettings (wt-9) fills it in.
	public class VirtualTerminalSettings
	{
	}
}
