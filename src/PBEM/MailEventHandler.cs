/*
 * Declares the callback that receives an EmailHelper error code from mail operations.
 */
namespace Armada2526.PBEM
{
    delegate void MailEventHandler(EmailHelper.ErrorCode err);
}
