/*
 * Maps view models to views by name. Match accepts any ViewModelBase; Build replaces every
 * "ViewModel" in the full type name with "View" and creates that type, or returns a "Not Found"
 * text block.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using BravaNo.ViewModels;

namespace BravaNo
{
    public class ViewLocator : IDataTemplate
    {

        public Control Build(object data)
        {
            var name = data.GetType().FullName.Replace("ViewModel", "View");
            var type = Type.GetType(name);

            if (type != null)
            {
                return (Control)Activator.CreateInstance(type);
            }

            return new TextBlock {Text = "Not Found: " + name};
        }


        public bool Match(object data)
        {
            return data is ViewModelBase;
        }
    }
}
