namespace prineTia.Framework {
	public enum TransportError {
		None = 0,
		IoError = 1, //!< Non-timeout I/O error.
		Timeout = 2, //!< Operation timed out.
		CallbackException = 3, //!< Exception while in a callback.
		SslException = 4, //!< SSL error.
		DnsError = 5, //!< DNS lookup failure.
		InvalidClient = 6, //!< Invalid client.
		PathNotFound = 7 //!< File path not found.
	};
}
