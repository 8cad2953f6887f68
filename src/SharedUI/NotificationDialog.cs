/*
 * Shows a single shared notification dialog. Both Show methods create one instance the first time,
 * owned by the main form, and then reuse it: they overwrite its title and message, center it and
 * show it either modeless or modal.
 */
using Armada2526.SharedUI;
using Cydato;

namespace Armada2526.SharedUI {
    // For press kit and other information
    internal class NotificationDialog : NotificationDialogBase {
        /// <summary>
        /// The one shared dialog. A later call while it is open replaces the text of the dialog
        /// already on screen.
        /// </summary>
        private static NotificationDialog instance = null;

        // Keep private so we can only make one
        private NotificationDialog(string descriptorName) : base(descriptorName) {
        }

        // Only one allowed at a time
        public static void Show(string t, string m) {
            if (instance == null) {
                instance = new NotificationDialog("NotificationDialog");
                instance.Owner = Armada.Form;
            }
            instance.Title = t;
            instance.Message = m;
            instance.CenterToParent();
            instance.Show();
        }

        /// <summary>
        /// Same as Show, but blocks until the dialog is closed.
        /// </summary>
        public static void ShowModal(string t, string m) {
            if (instance == null) {
                instance = new NotificationDialog("NotificationDialog");
                instance.Owner = Armada.Form;
            }
            instance.Title = t;
            instance.Message = m;
            instance.CenterToParent();
            instance.ShowDialog();
        }
    }
}
