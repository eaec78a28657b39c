namespace SMBonjour
{
	/// <summary>
	/// Told what became of a BonjourService's publication.
	/// </summary>
	public interface IBonjourServiceListener
	{
		void ServiceStarted(string name);
		void ServiceNotStarted(string error);
		void ServiceError(string error);
	}
}
