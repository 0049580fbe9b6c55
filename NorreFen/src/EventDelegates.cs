/*
 * Declares the void callback signatures that handlers must match for user validation, for new,
 * modified, deleted and excluded events identified by username and exchange id, and for
 * lost-message text.
 */
namespace NorreFen {
	public delegate void UserValidatedDelegate(string username);
	public delegate void NewEventDelegate(string mxSysId, string vmId, string userId, string username, string exchangeId);
	public delegate void ModifiedEventDelegate(string username, string exchangeId, bool readProperty);
	public delegate void DeleteEventDelegate(string username, string exchangeId);
	public delegate void ExcludeEventDelegate(string username, string exchangeId);
	public delegate void LostEventDelegate(string msg);
}
