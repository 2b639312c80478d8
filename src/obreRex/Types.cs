namespace obreRex {
	public static class Types {
		// The product's download web directory; runs and tests pass their own /webPath=.
		public const string DEFAULT_INSTALLER_WEB_PATH = "https://download.pelvovo.com/sdk/setup";
	}
}
