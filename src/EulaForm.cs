/*
 * Shows a license agreement dialog and decides at startup whether the program may continue.
 * CheckAndShowEula writes the agreement text next to the executable on every run, then treats an
 * existing caldaTix.ini as prior acceptance. Without that file, it shows EulaForm modally.
 * Accepting creates the settings file, so later runs skip the dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace caldaTix
{
    public class EulaForm : Form
    {
        /// <summary>
        /// Shown in the dialog and written to 使用許諾.txt. Both uses first convert its line breaks to
        /// CRLF.
        /// </summary>
        public const string EulaText = @"================================================================================
【かみのつうち】ソフトウェア使用許諾契約書
================================================================================

本契約は、お客様（以下「ユーザー」といいます）と本ソフトウェアの開発・提供者
（以下「当方」といいます）との間で締結される、「かみのつうち」（以下「本ソフト
ウェア」といいます）の利用に関する法的な合意です。
本ソフトウェアをインストール、起動、または「同意する」を選択した時点で、ユーザー
は本規約の全条項に同意したものとみなされます。

第1条（使用許諾）
1. 当方は、ユーザーに対し、本ソフトウェアをユーザーが所有または管理するPC端末
   において非独占的かつ個人的・非営利目的で使用する権利を許諾します。
2. 本ソフトウェアの著作権およびその他の知的財産権は、当方または正当な権利者に
   帰属します。本契約はユーザーへの権利移転を意味するものではありません。

第2条（即PAT利用環境）
1. 本ソフトウェアは、日本中央競馬会（JRA）が提供する「即PAT」サービスを利用して
   投票内容の通知および管理を支援するツールです。
2. 勝馬投票券の購入には、別途JRAの「即PAT」加入契約が必要です。
3. ユーザーはJRAの定める利用規約を遵守するものとし、即PATの仕様変更・メンテナンス等
   に関して発生した問題について、当方は一切の責任を負いません。

第3条（禁止事項）
ユーザーは、本ソフトウェアの利用にあたり以下の行為を行ってはなりません。
1. 本ソフトウェアのリバースエンジニアリング、逆コンパイル、逆アセンブル、改変。
2. 本ソフトウェアまたは取得データを第三者へ再頒布、転売、貸与、公衆送信する行為。
3. 通知システムや即PATサーバー等へ過度な負荷をかける行為。
4. 競馬法等の関連法令に違反する行為。

第4条（免責事項・自己責任の原則）
1. 本ソフトウェアが提供する各種通知（メール・LINE等の購入通知、払戻通知等）は、
   ネットワークの混雑、プロバイダ・キャリアの制限、サーバー保守等の理由により、
   遅延または未達となる場合があります。当方は通知の到達時間・即時性を一切保証いたしません。
2. 勝馬投票券（馬券）の購入および投票は、すべてユーザーご自身の判断と自己責任に
   おいて行ってください。通知遅延や通信障害により投票が間に合わなかった場合や、
   本ソフトウェアの利用によって生じた一切の損害（投票金損失、機会損失等含む）に
   ついて、当方は一切の責任を負いません。
4. 競馬法第28条に基づき、20歳未満の者の勝馬投票券の購入は禁止されています。

第5条（サービスの変更・中断・終了）
当方は、予告なく本ソフトウェアのアップデート、機能変更、配信停止、またはサポート
の終了を行うことができるものとします。

第6条（準拠法および管轄裁判所）
本契約は日本法に準拠し、本契約に関して紛争が生じた場合は、当方所在地を管轄する
地方裁判所または簡易裁判所を第一審の専属的合意管轄裁判所とします。

以上";
        private TextBox _txtEula;
        /// <summary>
        /// Checking this box enables the accept button, and unchecking disables it again. The
        /// button starts disabled.
        /// </summary>
        private CheckBox _chkAgree;
        private Button _btnAccept;
        private Button _btnDecline;

        public EulaForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Controls are added Fill first, then Bottom, then Top. WinForms docks the last-added
        /// control first, so the header and button panels claim their edges and the text panel
        /// fills what remains.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "【かみのつうち】ソフトウェア使用許諾契約書";
            this.Size = new Size(680, 580);
            this.MinimumSize = new Size(550, 450);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Meiryo UI", 9.5f, FontStyle.Regular);
            this.BackColor = Color.FromArgb(245, 247, 250);
            AppIconHelper.Apply(this);

            // ── Description ──
            Panel panelDesc = new Panel { Dock = DockStyle.Top, Height = 75, Padding = new Padding(16, 10, 16, 8), BackColor = Color.FromArgb(235, 240, 245) };
            Label lblDesc = new Label
            {
                Text = "「かみのつうち」をご利用いただくには、以下のソフトウェア使用許諾契約書をご確認いただく必要があります。\nご同意いただける場合は、下部の「使用許諾を読んで承認します」にチェックを入れて「同意して利用を開始」をクリックしてください。",
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(40, 40, 40)
            };
            panelDesc.Controls.Add(lblDesc);

            // ── Text Box ──
            _txtEula = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30, 30, 30),
                Dock = DockStyle.Fill,
                Text = EulaText.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Font = new Font("Meiryo UI", 9.5f),
                TabStop = false
            };
            _txtEula.GotFocus += (s, e) => { _txtEula.SelectionStart = 0; _txtEula.SelectionLength = 0; };

            // ── Button Panel at Bottom ──
            Panel panelBottom = new Panel { Dock = DockStyle.Bottom, Height = 90, Padding = new Padding(16, 8, 16, 12), BackColor = Color.FromArgb(235, 240, 245) };

            _chkAgree = new CheckBox
            {
                Text = "使用許諾を読んで承認します",
                Font = new Font("Meiryo UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 20, 20),
                Location = new Point(16, 12),
                AutoSize = true,
                Cursor = Cursors.Hand
            };

            _btnAccept = new Button
            {
                Text = "同意して利用を開始",
                Size = new Size(180, 38),
                Location = new Point(panelBottom.Width - 360, 42),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                BackColor = Color.FromArgb(41, 128, 185),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Meiryo UI", 9.5f, FontStyle.Bold),
                Enabled = false,
                Cursor = Cursors.Hand
            };
            _btnAccept.FlatAppearance.BorderSize = 0;
            _btnAccept.Click += (s, e) => {
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            _btnDecline = new Button
            {
                Text = "同意しない（終了）",
                Size = new Size(150, 38),
                Location = new Point(panelBottom.Width - 170, 42),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                BackColor = Color.FromArgb(200, 200, 200),
                ForeColor = Color.FromArgb(60, 60, 60),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Meiryo UI", 9.5f),
                Cursor = Cursors.Hand
            };
            _btnDecline.FlatAppearance.BorderSize = 0;
            _btnDecline.Click += (s, e) => {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };

            _chkAgree.CheckedChanged += (s, e) => {
                _btnAccept.Enabled = _chkAgree.Checked;
                _btnAccept.BackColor = _chkAgree.Checked ? Color.FromArgb(41, 128, 185) : Color.FromArgb(160, 190, 215);
            };

            panelBottom.Controls.AddRange(new Control[] { _chkAgree, _btnAccept, _btnDecline });

            // Wrap txtEula in a Panel for margins
            Panel panelCenter = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 10, 16, 10) };
            panelCenter.Controls.Add(_txtEula);

            this.Controls.Add(panelCenter);
            this.Controls.Add(panelBottom);
            this.Controls.Add(panelDesc);

            this.Shown += (s, e) => {
                _txtEula.SelectionStart = 0;
                _txtEula.SelectionLength = 0;
                _chkAgree.Focus();
            };
        }

        /// <summary>
        /// EULA チェック共通処理。使用許諾.txt を生成し、未同意なら EulaForm を表示する。
        /// </summary>
        /// <returns>true=EULA 同意済み（起動続行）, false=ユーザーが拒否した</returns>
        public static bool CheckAndShowEula()
        {
            // All three files live in the executable's folder, not a per-user location.
            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            string eulaTxtPath = Path.Combine(exePath, "使用許諾.txt");
            string settingsPath = Path.Combine(exePath, "caldaTix.ini");

            // Always save the license text file to the folder
            try
            {
                // Collapsing CRLF to LF and then expanding gives uniform CRLF whatever line
                // endings the literal holds. The file is UTF-8 with a BOM. Write failures are
                // ignored, so startup continues.
                File.WriteAllText(eulaTxtPath, EulaText.Replace("\r\n", "\n").Replace("\n", "\r\n"), new System.Text.UTF8Encoding(true));
            }
            catch { }

            // An existing settings file counts as already accepted
            if (File.Exists(settingsPath))
            {
                // Any read or append error is swallowed and the method still returns true. The
                // file's existence alone decides acceptance.
                try
                {
                    string content = File.ReadAllText(settingsPath);
                    if (!content.Contains("EulaAccepted="))
                    {
                        File.AppendAllText(settingsPath, Environment.NewLine + "EulaAccepted=1" + Environment.NewLine, Encoding.UTF8);
                    }
                }
                catch { }
                return true;
            }

            // Show the EULA Form
            using (EulaForm form = new EulaForm())
            {
                // OK comes only from the accept button, which requires the checkbox. Decline or
                // closing the window gives Cancel, which returns false.
                if (form.ShowDialog() == DialogResult.OK)
                {
                    // Initialize settings file as accepted
                    try
                    {
                        // Default settings that include EulaAccepted=1. If this write fails, the
                        // file is absent and the dialog appears again on the next run.
                        StringBuilder iniBuilder = new StringBuilder();
                        iniBuilder.AppendLine("Email=");
                        iniBuilder.AppendLine("NotifyTarget=hit_only");
                        iniBuilder.AppendLine("NotifyTiming=per_race");
                        iniBuilder.AppendLine("NotifyMethod=mail");
                        iniBuilder.AppendLine("LineUserId=");
                        iniBuilder.AppendLine("HideStartup=False");
                        iniBuilder.AppendLine("UseRacingViewer=0");
                        iniBuilder.AppendLine("EnableRacingViewer=0");
                        iniBuilder.AppendLine("EulaAccepted=1");
                        iniBuilder.AppendLine("ZoomFactor=0.80");
                        File.WriteAllText(settingsPath, iniBuilder.ToString(), Encoding.UTF8);
                    }
                    catch { }
                    return true;
                }
                else
                {
                    // User declined
                    return false;
                }
            }
        }
    }
}
