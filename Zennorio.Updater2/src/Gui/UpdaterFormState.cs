/*
 * Keeps an updater form's dialog result and close permission behind one lock, so any thread can
 * read or set them. TrySetFormResult keeps only the first result that is not None; later calls
 * return false. CloseForm marks closing as allowed, then runs a callback on the form's thread that
 * applies the stored result and closes the form only when it is shown as the main form.
 */
using System;
using System.Windows.Forms;
using Zennorio.WinForms.Utils;

namespace Zennorio.Updater2.Gui
{
    internal class UpdaterFormState
    {
        private readonly UpdaterForm form;
        private DialogResult _formResult;

        private bool _allowFormClose;

        private readonly object syncLock = new object();

        internal UpdaterFormState(UpdaterForm updaterForm)
        {
            form = updaterForm ?? throw new ArgumentNullException(nameof(updaterForm));
        }

        public DialogResult FormResult
        {
            get
            {
                lock (syncLock)
                {
                    return _formResult;
                }
            }
            set
            {
                lock (syncLock)
                {
                    _formResult = value;
                }
            }
        }

        public bool HasResult => FormResult != DialogResult.None;

        public bool TrySetFormResult(DialogResult result)
        {
            // The check and the write happen under one lock, so two racing callers cannot both
            // succeed; Monitor locks are reentrant, so the nested HasResult and FormResult locks
            // do not deadlock.
            lock (syncLock)
            {
                if (HasResult)
                {
                    return false;
                }

                FormResult = result;
                return true;
            }
        }

        public bool AllowFormClose
        {
            get
            {
                lock (syncLock)
                {
                    return _allowFormClose;
                }
            }
            private set
            {
                lock (syncLock)
                {
                    _allowFormClose = value;
                }
            }
        }

        public void CloseForm()
        {
            AllowFormClose = true;
            this.form.TryBeginInvokeIfRequired(() =>
            {
                // The result is read when the callback runs, so a result set after CloseForm but
                // before the callback is the one applied.
                form.DialogResult = FormResult;
                if(form.showAsMainForm)
                    form.Close();
            });

        }
    }
}
