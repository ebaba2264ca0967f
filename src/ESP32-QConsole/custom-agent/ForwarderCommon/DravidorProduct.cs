public class  HostNameConstants
{
	public const string BuildMachineName = "BuildMachine";
	public const string DeploymentMachineName = "DeploymentMachine";
	/// <summary>
	/// RemoteHostSettings maps both this spelling and DeploymentMachineName to the deployment
	/// machine.
	/// </summary>
	public const string MisspelledDeploymentMachineName = "DeploymnentMachine";		
}
