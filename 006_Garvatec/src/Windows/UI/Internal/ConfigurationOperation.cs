namespace Garvatec.Windows.UI.Internal
{
	/// <summary>
	/// An operation attempted relative to a configuration instance list.
	/// </summary>
    internal enum ConfigurationOperation
    {
		/// <summary/>
        Add,
		/// <summary/>
        Edit,
		/// <summary/>
        Remove
    }
}
