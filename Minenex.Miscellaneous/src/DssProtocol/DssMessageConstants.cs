namespace Minenex.Miscellaneous.DssProtocol
{	public static class DssMessageConstants
	{	public const int MAX_DSS_MESSAGE_LENGTH = 64;
	}
}
