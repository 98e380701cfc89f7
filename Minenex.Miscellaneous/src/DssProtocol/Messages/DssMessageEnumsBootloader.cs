/*
 * Lists the result codes a bootloader data reply can carry: 0 to 2 for general outcomes, 0x10 to
 * 0x17 for specific failures, and 255 for an empty poll reply.
 */
namespace Minenex.Miscellaneous.DssProtocol.Messages
{	public enum TBootloaderDataReplyResult : byte
	{
		Ok = 0,
		InvalidParameters = 1,
		Failure = 2,
		InvalidMagicInHeader = 0x10,
		FailedToInitSignature = 0x11,
		SignatureMismatch = 0x12,		// Because of decryption
		DecryptionFailed = 0x13,
		DecompressionFailed = 0x14,
		OutsideValidFlashRange = 0x15,
		AddressNotSectorAligned = 0x16,
		FlashStoreFailed = 0x17,
		EmptyPollReply = 255
	}
}
