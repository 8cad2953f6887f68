/*
 * Binds a key combination to a command and dispatches key events to a set of bindings. A binding
 * matches only when e.KeyData equals its Shortcut exactly. DispatchKeyDown marks the binding
 * Pressed and runs commands that act on press. DispatchKeyUp runs release commands only if an
 * earlier key-down set Pressed, then clears Pressed. When several bindings share one shortcut,
 * each of them is handled.
 */
namespace Cydato.Forms
{
    using System.Collections.Generic;
    using System.Windows.Forms;
    

    internal class KeyBinding
    {
        public KeyBinding(Keys k, Command command, string title, string descr, bool actOnUp)
        {
            _shortcut = k;
            _action = command;
            _name = title;
            _description = descr;
            _actOnRelease = actOnUp;
        }

        public Keys Shortcut { get { return _shortcut; } }
        private Keys _shortcut;

        public delegate void Command();
        public Command Action { get { return _action; } }
        private Command _action;

        public string Name { get { return _name; } }
        private string _name;

        public string Description { get { return _description; } }
        private string _description;

        public bool ActOnRelease { get { return _actOnRelease; } }
        private bool _actOnRelease;

        public bool Pressed { get { return _pressed; } set { _pressed = value; } }
        private bool _pressed;

        public string KeyName
        {
            get
            {
                Keys k = Shortcut;
                string s = "";
                // Each modifier flag found is XOR-ed out, so only the plain key is printed at the
                // end; Ctrl+Shift+S gives "Ctrl + Shift + S".
                if ((k & Keys.Control) == Keys.Control)
                {
                    s += "Ctrl + ";
                    k ^= Keys.Control; ;
                }
                if ((k & Keys.Alt) == Keys.Alt)
                {
                    s += "Alt + ";
                    k ^= Keys.Alt;
                }
                if ((k & Keys.Shift) == Keys.Shift)
                {
                    s += "Shift + ";
                    k ^= Keys.Shift;
                }

                return s + k;
            }
        }


        public static bool DispatchKeyDown(KeyEventArgs e, IEnumerable<KeyBinding> kbs)
        {
            bool call = false;
            foreach (KeyBinding kb in kbs)
            {
                // The comparison includes modifiers, so a Ctrl+S binding does not match a plain S.
                if (kb.Shortcut == e.KeyData)
                {
                    // Pressed is set even for release bindings, because DispatchKeyUp needs it to
                    // fire them.
                    kb.Pressed = true;
                    if (kb.Action != null && kb.ActOnRelease == false)
                    {
                        kb.Action(); // call it now
                        call = true;
                    }
                }
            }
            // Returns true if at least one command ran.
            return call;
        }

        public static bool DispatchKeyUp(KeyEventArgs e, IEnumerable<KeyBinding> kbs)
        {
            bool called = false;
            foreach (KeyBinding kb in kbs)
            {
                if (kb.Shortcut == e.KeyData)
                {
                    // Without the Pressed check, a key-up with no matching earlier key-down would
                    // still run the command.
                    if (kb.Action != null && kb.ActOnRelease == true && kb.Pressed == true)
                    {
                        kb.Action(); // call it now
                        called = true;
                    }
                    // Pressed is cleared for every matching binding, including those without a
                    // command.
                    kb.Pressed = false;
                }
            }
            return called;
        }
    }  // end class KeyBinding
}
