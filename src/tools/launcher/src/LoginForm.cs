/*
 * Shows a fixed-size sign-in dialog whose content is driven entirely by a LoginFlow state machine.
 * Each button or link calls into the flow and then Render, which reads the flow's titles, labels
 * and Show/Can flags to decide which rows and links appear and where. Submit passes every field's
 * current text to the flow. A returned token closes the dialog with OK and fills Result. A null
 * token means the flow moved to another step, which is then redrawn. Sizes come from design pixels
 * scaled by Px.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorveto.Core.Auth;

namespace FentaTec {
    /// <summary>One small window for every authentication step.</summary>
    public class LoginForm : Form {
        /// <summary>
        /// Set only on a successful submit, just before the dialog closes with DialogResult.OK.
        /// After Cancel it stays null.
        /// </summary>
        public Tokens Result;

        readonly LoginFlow flow;
        readonly Font bodyFont, headFont;

        internal static readonly Color Ink = Color.FromArgb(20, 25, 36), Field = Color.FromArgb(14, 18, 27),
                              TextCol = Color.FromArgb(232, 236, 243), Dim = Color.FromArgb(154, 163, 181),
                              Gold = Color.FromArgb(201, 150, 43), Bad = Color.FromArgb(255, 93, 108),
                              Good = Color.FromArgb(103, 227, 138);

        readonly Label title, blurb, status, lblEmail, lblPass, lblPass2, lblName, lblCode;
        readonly TextBox email, pass, pass2, name, code;
        readonly Button primary, back, forgot, cancel, signup, resend;
        /// <summary>
        /// True while a submit is pending. It keeps the button click and the Enter-key handler from
        /// starting a second flow.Submit call.
        /// </summary>
        bool busy;

        /// <summary>
        /// Scale from 96-dpi design units to the screen's DPI, read from a new Graphics on each
        /// call. At 144 dpi, Px(440) gives 660.
        /// </summary>
        float DpiScale { get { using (var g = CreateGraphics()) return g.DpiX / 96f; } }
        int Px(float v) => (int)Math.Round(v * DpiScale);

        public LoginForm(Cognito cognito, string email, Font bodyFont, Font headFont) {
            flow = new LoginFlow(cognito, email);
            this.bodyFont = bodyFont;
            this.headFont = headFont;
            Text = "Lorveto — Sign in";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Ink;
            ForeColor = TextCol;
            Font = bodyFont;
            ClientSize = new Size(Px(440), Px(460));

            title = new Label {
                Font = headFont,
                ForeColor = Color.FromArgb(255, 209, 102),
                AutoSize = false,
                Bounds = new Rectangle(Px(24), Px(18), Px(392), Px(28))
            };
            blurb = new Label { ForeColor = Dim, AutoSize = false, Bounds = new Rectangle(Px(24), Px(48), Px(392), Px(40)) };

            lblEmail = Lbl("E-MAIL");
            this.email = Box(false);
            lblPass = Lbl("PASSWORD");
            pass = Box(true);
            lblPass2 = Lbl("REPEAT PASSWORD");
            pass2 = Box(true);
            lblName = Lbl("DISPLAY NAME (what opponents see)");
            name = Box(false);
            name.MaxLength = 24;
            lblCode = Lbl("CODE FROM THE E-MAIL");
            code = Box(false);
            code.MaxLength = 6;

            status = new Label { ForeColor = Bad, AutoSize = false, Bounds = new Rectangle(Px(24), Px(340), Px(392), Px(36)) };

            primary = new Button {
                FlatStyle = FlatStyle.Flat,
                BackColor = Gold,
                ForeColor = Color.FromArgb(31, 20, 5),
                Bounds = new Rectangle(Px(24), Px(380), Px(392), Px(40)),
                Font = headFont
            };
            primary.FlatAppearance.BorderSize = 0;
            primary.Click += async (s, e) => await Submit();

            // Each link changes the flow's step and then redraws, because Render is the only code
            // that syncs the controls with the flow.
            back = Link("‹ Back", () => { flow.Back(); Render(); });
            forgot = Link("Forgot password?", () => { flow.Forgot(); Render(); });
            cancel = Link("Cancel", () => { DialogResult = DialogResult.Cancel; Close(); });
            signup = Link("Create account", () => { flow.CreateAccount(); Render(); });
            // Only AuthException is shown in the status line here. If sending succeeds, Render
            // replaces the status with the flow's Info text.
            resend = Link("Send a new code", async () => {
                try { await flow.ResendCode(); Render(); }
                catch (AuthException e) { status.ForeColor = Bad; status.Text = e.Friendly; }
            });

            // bottom-left stack lives on one row
            back.Location = new Point(Px(24), Px(426));
            // Back and signup share one slot, and forgot and resend share another. Render's
            // visibility flags decide which of each pair shows.
            forgot.Location = new Point(Px(120), Px(426));
            signup.Location = new Point(Px(24), Px(426));
            resend.Location = new Point(Px(120), Px(426));
            cancel.Location = new Point(Px(340), Px(426));

            Controls.AddRange(new Control[] {
                title, blurb, lblEmail, this.email, lblPass, pass, lblPass2, pass2,
                lblName, name, lblCode, code, status, primary, back, forgot, signup, resend, cancel
            });
            AcceptButton = primary;
            CancelButton = cancel;

            this.email.Text = email ?? "";
            Render();
        }

        Label Lbl(string text) => new Label {
            Text = text,
            ForeColor = Dim,
            AutoSize = false,
            Font = new Font(bodyFont.FontFamily, 8f, FontStyle.Bold),
            Height = Px(16),
            Width = Px(392)
        };

        TextBox Box(bool password) {
            var t = new TextBox {
                BackColor = Field,
                ForeColor = TextCol,
                BorderStyle = BorderStyle.FixedSingle,
                Width = Px(392),
                Font = new Font(bodyFont.FontFamily, 11f),
                UseSystemPasswordChar = password
            };
            // Enter in any box submits. SuppressKeyPress stops the key from reaching the box, and
            // the busy flag absorbs overlapping calls.
            t.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; _ = Submit(); } };
            return t;
        }

        /// <summary>
        /// Borderless, non-tabbable text button. Its hover colour equals its background, so
        /// hovering shows no highlight.
        /// </summary>
        internal static Button Link(string text, Action click) {
            var b = new Button {
                Text = text, FlatStyle = FlatStyle.Flat, ForeColor = Dim, BackColor = Ink,
                AutoSize = true, TabStop = false, Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Ink }
            };
            b.Click += (s, e) => click();
            return b;
        }

        void Render() {
            title.Text = flow.Title;
            blurb.Text = flow.Blurb;
            primary.Text = flow.PrimaryLabel;
            // Errors are drawn in Bad. Every redraw resets the status to the neutral colour with
            // the flow's Info text.
            status.ForeColor = Dim;           // neutral "please enter" notice by default
            status.Text = flow.Info;
            email.ReadOnly = !flow.EmailEditable;
            email.ForeColor = flow.EmailEditable ? TextCol : Dim;
            lblPass.Text = flow.PasswordHint.ToUpperInvariant();
            // Passwords are wiped on every redraw except in the ConfirmSignUp step. This keeps the
            // password typed at sign-up for the Submit that confirms the code.
            if (flow.Current != LoginFlow.Step.ConfirmSignUp) { pass.Text = ""; pass2.Text = ""; }

            // Lay out the visible rows top to bottom in fixed slots.
            int y = Px(96);
            // Each visible row takes a 58-unit slot, with its box 18 units below its label. At
            // scale 1, the email row goes at 96 and the code row, if shown, at 154. Hidden rows
            // take no slot, so the rows below move up.
            void Place(Label l, TextBox b, bool show) {
                l.Visible = b.Visible = show;
                if (!show) return;
                l.Location = new Point(Px(24), y);
                b.Location = new Point(Px(24), y + Px(18));
                y += Px(58);
            }
            Place(lblEmail, email, true);
            Place(lblCode, code, flow.ShowCode);
            Place(lblPass, pass, flow.ShowPassword);
            Place(lblPass2, pass2, flow.ShowPassword2);
            Place(lblName, name, flow.ShowName);

            back.Visible = flow.CanGoBack;
            forgot.Visible = flow.CanForgot;
            signup.Visible = flow.CanSignUp;
            resend.Visible = flow.CanResendCode;

            // Focus goes to an empty editable e-mail box first, then the code box, then the
            // password box, and otherwise back to the e-mail box.
            var focus = flow.EmailEditable && email.Text.Length == 0 ? email
                : flow.ShowCode ? code
                : flow.ShowPassword ? pass : email;
            focus.Focus();
        }

        async Task Submit() {
            // The button is disabled until finally runs, so it is always re-enabled, even after an
            // exception.
            if (busy) return;
            busy = true;
            primary.Enabled = false;
            status.ForeColor = Dim;
            status.Text = "Working…";
            try {
                var tok = await flow.Submit(email.Text, pass.Text, pass2.Text, name.Text, code.Text);
                // Return skips Render, because the form is closing. Any other outcome redraws the
                // flow's new step.
                if (tok != null) { Result = tok; DialogResult = DialogResult.OK; Close(); return; }
                Render();
            } catch (AuthException e) {
                status.ForeColor = Bad;
                status.Text = e.Friendly;
                // Auth errors show their Friendly text to the user. The log gets the code and raw
                // message. Other exceptions log their full text.
                Log.Write("login: " + e.Code + " " + e.Message);
            } catch (Exception e) {
                status.ForeColor = Bad;
                status.Text = e.Message;
                Log.Write("login: " + e);
            } finally {
                busy = false;
                primary.Enabled = true;
            }
        }
    }
}
