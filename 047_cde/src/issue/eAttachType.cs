/*
 * Attachment kinds, numbered 0 to 4 in declaration order.
 */
namespace issue {
	public enum eAttachType { PDF, PHOTO, IMG, CDE, FILE }
}
