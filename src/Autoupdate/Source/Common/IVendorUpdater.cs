/*
 * Defines the updater contract that Program.Run calls as Init, DoWork, Uninit, and the final
 * download states.
 */
namespace LANDETRO.Common.AutoUpdate
{
	public interface IVendorUpdater
	{
		void DoWork(ref CONTEXT ctx);
		bool Init();
		void Uninit();
	}

	public enum DOWNLOADFINALSTATE
	{
		SUCCESS_UPDATED,
		NETWORK_ERROR_HTTP_STATUS_NIT_OK,
		NETWORK_ERROR_CONNECTION_UNEXPECTED_CONTENTTYPE,
		NETWORK_ERROR_NET_INTERNAL,
		NETWORK_ERROR_NET_LOCAL
	}
}
