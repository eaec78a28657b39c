namespace SMBonjour
{
	/// <summary>
	/// One published DNS-SD service: its service and record references and its names.
	/// </summary>
	public unsafe class Service
	{
		private readonly _DNSServiceRef_t** _sdRef;
		private readonly _DNSRecordRef_t** _rdRef;

		public Service(_DNSServiceRef_t** sdRef, _DNSRecordRef_t** rdRef, string serviceName, string serviceType, string replyDomain)
		{
			_sdRef = sdRef;
			_rdRef = rdRef;
			Name = serviceName;
			Type = serviceType;
			Domain = replyDomain;
		}

		public string Name { get; }
		public string Type { get; }
		public string Domain { get; }

		public _DNSServiceRef_t** ServiceRef()
		{
			return _sdRef;
		}

		public _DNSRecordRef_t** RecordRef()
		{
			return _rdRef;
		}
	}
}
