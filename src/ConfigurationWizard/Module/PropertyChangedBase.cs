/*
 * Provides change notification for the wizard's view models, with an extension that names the
 * property by lambda instead of by string.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Module
{
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            // The handler is copied first, so a subscriber leaving between the test and the call
            // cannot make it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public static class PropertyChangedExtensions
    {
        /// <summary>Raises PropertyChanged for the property the expression names: this.NotifyPropertyChanged(p => p.Name).</summary>
        public static void NotifyPropertyChanged<T, TProperty>(this T owner, Expression<Func<T, TProperty>> property) where T : PropertyChangedBase
        {
            // The lambda's body must be a member access: p => p.Port gives "Port", while p =>
            // p.Port + 1 throws InvalidCastException.
            owner.RaisePropertyChanged(((MemberExpression)property.Body).Member.Name);
        }
    }
}
