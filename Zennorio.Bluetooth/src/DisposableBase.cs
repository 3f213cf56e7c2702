/*
 * A base for objects that must tear down exactly once. Dispose flips an int-backed flag and calls
 * the subclass's OnDispose only when that flip succeeds, and ThrowIfDisposed lets members refuse
 * work afterwards. A nested base adds INotifyPropertyChanged raising on top of this.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;



namespace Zennorio.Bluetooth
{
    public abstract class DisposableBase: IDisposable
    {
        private int _isDisposed;
        protected abstract void OnDispose();

        public bool IsDisposed => _isDisposed.Get();
        protected virtual void ThrowIfDisposed() {
            if (IsDisposed) {
                throw new ObjectDisposedException(null);
            }
        }

        public void Dispose() {
            // IsDisposed already reads true while OnDispose runs, so callbacks that check it
            // during teardown return early.
            if (_isDisposed.TrySet(true, false)) {
                OnDispose();
            }
        }

        public abstract class PropertyChangedBase:
        DisposableBase, INotifyPropertyChanged {
            public event PropertyChangedEventHandler PropertyChanged;

            protected void RaisePropertyChanged(PropertyChangedEventArgs e) {
                PropertyChanged?.Invoke(this, e);
            }

            protected void RaisePropertyChanged(
                [CallerMemberName] string propertyName = null) {
                RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
            }      
            
            protected override void OnDispose() {
                Dispose();
                PropertyChanged = null;
            }
        }
    }
}
