/*
 * A small dialog that edits one setting value. The caller sets TargetType, OldValue and MaskInput
 * before showing it. On Load the form picks the InputProcesing entry registered for that type and
 * shows either the masked text box or, for bool, the drop-down list. Each entry supplies a mask, a
 * validator that enables OK, a key handler for Enter, and a post-processor that turns the raw text
 * into Result. Escape cancels through the form-level key handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HardwareUtility
{
    public partial class SettingInputForm : Form
    {
        /// <summary>
        /// Per-type input rules filled in by the constructor; only PhysicalAddress, IPAddress, int,
        /// NameString and bool are registered, and any other TargetType leaves OK disabled.
        /// </summary>
        private Dictionary<Type, InputProcesing> parsers = new Dictionary<Type, InputProcesing>();
        internal delegate void KeyPressDelegate(KeyPressEventArgs e);
        internal delegate bool ValidatorDelegate(string input);
        internal delegate string PostProcessDelegate(string input);

        /// <summary>
        /// Bundle of the four per-type rules; Mask is used only on the masked text box path, and
        /// KeyPress may be called with null from the combo box selection change.
        /// </summary>
        internal class InputProcesing
        {
            private string mask;
            private ValidatorDelegate validator;
            private KeyPressDelegate keypress;
            private PostProcessDelegate postprocess;

            internal InputProcesing(string m, ValidatorDelegate v, KeyPressDelegate k, PostProcessDelegate p)
            {
                mask = m; validator = v; keypress = k; postprocess = p;
            }

            public string Mask { get { return mask; } }
            public ValidatorDelegate Validator { get { return validator; } }
            public KeyPressDelegate KeyPress { get { return keypress; } }
            public PostProcessDelegate PostProcess { get { return postprocess; } }
        }

        public SettingInputForm()
        {
            InitializeComponent();
            InputCombo.Items.AddRange(HardwareUtility.Properties.Resources.NoYesStrings.Split(TibboDSInfo.nlsa, StringSplitOptions.None));
            // In MaskedTextBox syntax each 990 group takes one to three digits (9 optional, 0
            // required) and \\. is a literal dot; the validator converts the text with
            // TibboDSInfo.MacDotDecToHex and accepts it only if PhysicalAddress.Parse succeeds.
            parsers.Add(typeof(PhysicalAddress), new InputProcesing("990\\.990\\.990\\.990\\.990\\.990",
                (string s) => { try { PhysicalAddress.Parse(TibboDSInfo.MacDotDecToHex(s)); return true; } catch { return false; } },
                (KeyPressEventArgs e) =>
                {
                    // Enter confirms only when the value validates; it is marked handled either
                    // way, so an invalid Enter leaves the dialog open.
                    if (e.KeyChar == '\r')
                    {
                        if (ValidateInput())
                        {
                            SetResult();
                            DialogResult = DialogResult.OK;
                        }
                        e.Handled = true;
                    }
                }, (string p) => { return p.Replace(" ", string.Empty); }
                ));
            parsers.Add(typeof(IPAddress), new InputProcesing("990\\.990\\.990\\.990",
                (string s) => { try { IPAddress.Parse(s.Replace(" ", string.Empty)); return true; } catch { return false; } },
                (KeyPressEventArgs e) =>
                {
                    if (e.KeyChar == '\r')
                    {
                        if (ValidateInput())
                        {
                            SetResult();
                            DialogResult = DialogResult.OK;
                        }
                        e.Handled = true;
                    }
                }, (string p) => { return p.Replace(" ", string.Empty); }
            ));
            // Up to five digits with at least one required; int.Parse tolerates the surrounding
            // spaces left by empty optional positions.
            parsers.Add(typeof(int), new InputProcesing("99990",
                (string s) => { try { int.Parse(s); return true; } catch { return false; } },
                (KeyPressEventArgs e) =>
                {
                    if (e.KeyChar == '\r')
                    {
                        if (ValidateInput())
                        {
                            SetResult();
                            DialogResult = DialogResult.OK;
                        }
                        e.Handled = true;
                    }
                }, (string p) => { return p.Replace(" ", string.Empty); }
            ));
            // Up to eight optional non-control characters (mask C); validity is whatever
            // NameString.Parse accepts, and the text is returned unchanged.
            parsers.Add(typeof(NameString), new InputProcesing("CCCCCCCC",
                (string s) => { try { NameString.Parse(s); return true; } catch { return false; } },
                (KeyPressEventArgs e) =>
                {
                    if (e.KeyChar == '\r')
                    {
                        if (ValidateInput())
                        {
                            SetResult();
                            DialogResult = DialogResult.OK;
                        }
                        e.Handled = true;
                    }
                }, (string p) => { return p; }
            ));
            // Used with the combo box, not the text box; the value is valid only when it matches
            // the item at index 1 or 2 of the split NoYesStrings list, so index 0 or no selection
            // keeps OK disabled.
            parsers.Add(typeof(bool), new InputProcesing("CCC",
                (string s) => { try { int bi = Array.IndexOf(HardwareUtility.Properties.Resources.NoYesStrings.Split(TibboDSInfo.nlsa, StringSplitOptions.None), s); return bi == 1 || bi == 2; } catch { return false; } },
                (KeyPressEventArgs e) =>
                {
                    // Unlike the other types this runs on every selection change (with e null) as
                    // well as on keys, so OK state and Result follow the current selection, and
                    // Enter closes only when it is valid.
                    OKBtn.Enabled = ValidateInput();
                    if (OKBtn.Enabled)
                    {
                        SetResult();
                        if (e != null && e.KeyChar == '\r')
                        {
                            e.Handled = true;
                            DialogResult = DialogResult.OK;
                        }
                    }
                }, (string p) => { return p; }
            ));
        }

        /// <summary>
        /// Win32 SendMessage, used in Load to feed characters to the masked box as if typed.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        private const uint WM_CHAR = 0x0102;
        private const uint WM_UNICHAR = 0x0109;

        /// <summary>
        /// Entry chosen in Load; when TargetType has no registered rules it is a default pair with
        /// a null Value, which every handler checks for.
        /// </summary>
        private KeyValuePair<Type, InputProcesing> parser;
        private Type targettype;
        /// <summary>
        /// Load reads these three values, so they must be set before the form is shown; a null
        /// OldValue skips all setup, leaving isbool false and no mask applied.
        /// </summary>
        public Type TargetType { set { targettype = value; } }
        private string oldvalue;
        public string OldValue { set { oldvalue = value; } }
        private bool maskinput;
        public bool MaskInput { set { maskinput = value; } }
        private bool isbool;
        /// <summary>
        /// Set only by SetResult; for bool it is updated on each valid selection, so it can be
        /// non-null even when the dialog is cancelled.
        /// </summary>
        private string result;
        public string Result { get { return result; } }

        private void InputBox_TextChanged(object sender, EventArgs e)
        {
            OKBtn.Enabled = ValidateInput();
        }

        private bool ValidateInput()
        {
            // Reads the selected combo item for bool and the box text otherwise; a missing parser
            // or no selected item (a null string) yields false.
            return parser.Value?.Validator(isbool ? InputCombo.SelectedItem as string : InputBox.Text) ?? false;
        }

        private void SettingInputForm_Load(object sender, EventArgs e)
        {
            // Exact type match; FirstOrDefault returns a pair with a null Value when nothing
            // matches.
            parser = parsers.FirstOrDefault(item => item.Key.Equals(targettype));
            if (parser.Value != null && oldvalue != null)
            {
                isbool = targettype.Equals(typeof(bool));
                InputBox.Visible = !isbool;
                InputCombo.Visible = isbool;
                if (isbool)
                {
                    // An OldValue that is not in the list gives index -1 and leaves nothing
                    // selected; a match raises SelectedIndexChanged, which validates and fills
                    // Result.
                    InputCombo.SelectedIndex = Array.IndexOf(HardwareUtility.Properties.Resources.NoYesStrings.Split(TibboDSInfo.nlsa, StringSplitOptions.None), oldvalue);
                }
                else
                {
                    if (maskinput)
                    {
                        // Replaying each character as WM_CHAR makes the mask treat it like a typed
                        // key, so a dot skips ahead to the next literal dot; each character also
                        // passes through InputBox_KeyPress, which acts only on Enter.
                        InputBox.Mask = parser.Value.Mask;
                        foreach (char c in oldvalue)
                        {
                            SendMessage(InputBox.Handle, WM_CHAR, c, 0);
                        }
                    }
                    else
                    {
                        // Without a mask any text is accepted in the box, and validity is left to
                        // the validator alone.
                        InputBox.Mask = string.Empty;
                        InputBox.Text = oldvalue;
                    }
                }
            }
        }

        /// <summary>
        /// The button's DialogResult.OK closes the dialog; this handler only captures Result.
        /// </summary>
        private void OKBtn_Click(object sender, EventArgs e)
        {
            SetResult();
        }

        private void SetResult()
        {
            if (parser.Value != null)
            {
                // Reads the same source as ValidateInput, so Result is the post-processed form of
                // the value that was validated.
                result = parser.Value.PostProcess(isbool ? InputCombo.SelectedItem as string : InputBox.Text);
            }
        }

        private void InputBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (parser.Value != null)
            {
                parser.Value.KeyPress?.Invoke(e);
            }
        }

        /// <summary>
        /// KeyPreview lets this handler see keys before the focused control, so Escape cancels from
        /// either input control.
        /// </summary>
        private void SettingInputForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\x1b')
            {
                DialogResult = DialogResult.Cancel;
                e.Handled = true;
            }
        }

        private void InputCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (parser.Value != null)
            {
                // Passes null because there is no key event; the combo is shown only for bool,
                // whose handler accepts a null argument.
                parser.Value.KeyPress?.Invoke(null);
            }
        }

        /// <summary>
        /// Forwards keys so that Enter on the drop-down confirms a valid selection.
        /// </summary>
        private void InputCombo_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (parser.Value != null)
            {
                parser.Value.KeyPress?.Invoke(e);
            }
        }
    }
}
