/*
 * Declares an internal contract with a single parameterless method, StartAction.
 */
namespace Velbevan
{
    #region Settings serializer

    internal interface ISettingsSerializerBeforeHandler
    {
        void StartAction();
    }
    #endregion
}
