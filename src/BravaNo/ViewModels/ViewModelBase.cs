/*
 * Common ReactiveObject base that ViewLocator uses to recognise view models.
 */
using ReactiveUI;

namespace BravaNo.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
