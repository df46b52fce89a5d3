/*
 * Enumerates the launch-type categories for client startup; Unknown, as the first member, is the
 * default zero value.
 */
namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
	enum ClientStartupLaunchType
	{
		Unknown,
		WI,
		PN,
		PNA,
		MSAM,
		Outdated
	}
}
