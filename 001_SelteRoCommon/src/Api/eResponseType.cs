/*
 * Lists the formats in which a response can be written.
 */
namespace SelteRo.Common.Api
{
	public enum eResponseType
	{
		Text,
		Html,
		Json,
		JsonNewtonSoft,
		Xml,
	}
}
