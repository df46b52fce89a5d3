/*
 * Declares a lookup that yields a user name for a numeric session id.
 */
namespace Obrotro.Euem.Sems.Library
{
	interface ISemsUserNameProvider
	{
		string GetUserName(uint sessionId);
	}
}
