namespace Garvatec.Windows
{
	/// <summary>
	/// Represents the method that will handle a new application instance being notified that a previous instance has been started.
	/// </summary>
	/// <param name="args">
	/// The command line arguments that were passed with the new launch.
	/// </param>
	public delegate void NewInstanceHandler(string[] args);

}
