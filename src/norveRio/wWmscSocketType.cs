namespace norveRio {
	public enum wWmscSocketType : byte {
		Client = 1,
		Server = 2,
	}
}
