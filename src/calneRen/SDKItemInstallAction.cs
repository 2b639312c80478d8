/*
 * Enumerates four item actions: none, update, install and delete.
 */
namespace calneRen {
	public enum SDKItemInstallAction { NONE, UPDATE, INSTALL, DELETE };
}
