/*
 * Declares two identifier values, RestartService and Update, numbered 0 and 1 by default.
 */
namespace Common
{
   public enum FileTriggerId
   {
      RestartService,
      Update
   }
}
