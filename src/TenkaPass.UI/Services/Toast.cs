/*
 * Immutable notification record carrying an identifier, message text and kind.
 */
namespace TenkaPass.UI.Services;

public sealed record Toast(Guid Id, string Message, ToastKind Kind);
