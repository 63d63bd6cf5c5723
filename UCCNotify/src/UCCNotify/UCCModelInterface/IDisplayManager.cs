/*
 * Contract to start or stop sharing for a conversation passed as an untyped object.
 */
namespace UCCNotify.UCCModelInterface
{
	interface IDisplayManager
	{
		void StartSharing(object conversation);
		void StopSharing(object conversation);
	}
}
