/*
 * Contract letting a view model receive its model through SetModel.
 */
namespace SandboxLib.Foundations
{
    public interface IViewModel<TModel>
    {
        void SetModel(TModel model);
    }
}
