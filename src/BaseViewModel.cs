/*
 * Gives view models change notification: Set stores a new value and raises PropertyChanged only
 * when the value differs, and returns whether it did.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace evdaVik
{
    /// <summary>
    /// A simple view model for providing INotifyPropertyChanged
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        internal bool Set<T>(ref T variable, T value, [CallerMemberName]string propertyName = "")
        {
            // Two nulls count as equal, a null and a non-null differ, and two non-nulls are
            // compared with Equals.
            if (variable == null && value != null || variable != null && value == null || variable != null && value != null &&  !variable.Equals(value))
            {
                variable = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

                return true;
            }

            return false;
        }
    }
}
