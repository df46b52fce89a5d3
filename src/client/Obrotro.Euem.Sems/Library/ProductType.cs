/*
 * Lists product kinds; Unknown, as the first member, is the enum's default value.
 */
namespace Obrotro.Euem.Sems.Library
{
	internal enum ProductType
	{
		Unknown,
		XenApp,
		XenDesktop
	}
}
