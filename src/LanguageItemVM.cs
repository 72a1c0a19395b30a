/*
 * View model for one language choice with a three-state check, reporting each change to a handler
 * supplied by its owner.
 */
namespace Disc2Device {
    using Helper;
    using System.Runtime.CompilerServices;

    public class LanguageItemVM : NotifyPropertyBase {
        private bool? _isChecked;
        private LanguageSelection _handler;

        public LanguageItemVM(string title, bool? isChecked, LanguageSelection handler)
        {
            this.Title = title;
            this._handler = handler;
            this._isChecked = isChecked;
        }

        public bool? IsChecked {
            get => 
                this._isChecked;
            set {
                if (value != this._isChecked)
                {
                    this._isChecked = value;
                    base.OnPropertyChanged("IsChecked");
                    // The handler runs only on a real change and after PropertyChanged, so it sees
                    // the new IsChecked value; a null handler is skipped.
                    if (this._handler != null)
                    {
                        this._handler(this);
                    }
                }
            }
        }

        public string Title { get; private set; }

        public delegate void LanguageSelection(LanguageItemVM language);
    }
}
