/*
 * Builds the single window that gathers scan options and consent, runs the scan off the UI thread,
 * lists the resulting report as rows, and offers opening, exporting and a separately confirmed
 * upload. Start checks consent and the optional deep-scan confirmation, fills a ScanOptions from
 * the controls, awaits Runner.Run on a worker task, saves the result with Runner.Save and calls
 * Populate to fill the grid. The running and uploading flags and the cancellation source are
 * shared by Start, Upload, the stop button and FormClosing, so closing or restarting is held back
 * while work is in flight. report and savedPath keep the last result for the open, export and
 * upload buttons.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PellaVik {
    public sealed class MainForm : Form {
        /// <summary>
        /// Created anew for each scan in Start and disposed in its finally block. The stop button
        /// and FormClosing cancel it, and both only do so while a scan is running.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// True between the start of Runner.Run and Start's finally block. FormClosing reads it to
        /// refuse closing, and Upload reads it to refuse sending.
        /// </summary>
        bool running;
        /// <summary>
        /// True only while UploadApi.Send is awaited. While it is set, FormClosing refuses to close
        /// the window at all.
        /// </summary>
        bool uploading;
        /// <summary>
        /// The object returned by Runner.Run, read only through the Json helpers. It is set back to
        /// null when a scan starts, so a failed scan leaves nothing to export or upload.
        /// </summary>
        object report;
        /// <summary>
        /// The base path returned by Runner.Save, without an extension. OpenReport appends ".html"
        /// to it. It stays null when the automatic save fails, which keeps the open button
        /// disabled.
        /// </summary>
        string savedPath;
        /// <summary>
        /// Passed to Runner.Run and Runner.Save. It is also used to find data/rule-catalogue.json
        /// and as the working directory for the elevated relaunch.
        /// </summary>
        readonly string home = AppDomain.CurrentDomain.BaseDirectory;
        readonly Color bg = Color.FromArgb(13,20,30), panel = Color.FromArgb(21,31,45), ink = Color.FromArgb(237,243,250),
            muted = Color.FromArgb(169,184,201), accent = Color.FromArgb(117,224,204);
        CheckedListBox roots = new CheckedListBox();
        CheckBox consent = new CheckBox(), full = new CheckBox(), archives = new CheckBox(), streams = new CheckBox(), hashAll = new CheckBox(), memory = new CheckBox();
        TextBox caseCode = new TextBox();
        NumericUpDown minutes = new NumericUpDown();
        Button upload = new Button(), start = new Button(), cancel = new Button(), open = new Button(), export = new Button(), admin = new Button();
        Label status = new Label();
        ProgressBar bar = new ProgressBar();
        TextBox details = new TextBox();
        DataGridView grid = new DataGridView();
        TabControl tabs = new TabControl();
        Panel settings = new Panel();

        public MainForm() {
            Text = "PellaVik — PC review";
            BackColor = bg; ForeColor = ink; Font = new Font("Segoe UI", 10);
            MinimumSize = new Size(940, 720); Size = new Size(1140, 870);
            StartPosition = FormStartPosition.CenterScreen;

            // Five rows from top to bottom: a 100 px header, the tabs filling the rest, a 38 px
            // status line, an 18 px progress bar and a 55 px action bar. The row indexes used in
            // the later root.Controls.Add calls depend on this order.
            var root = new TableLayoutPanel(){Dock=DockStyle.Fill,Padding=new Padding(26,20,26,20),ColumnCount=1,RowCount=5};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,18));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,55));
            Controls.Add(root);

            var header = new Panel(){Dock=DockStyle.Fill};
            header.Controls.Add(LabelAt("PELLAVIK",0,0,650,42,26,accent));
            header.Controls.Add(LabelAt("Analyse locale FiveM  /  Companion independant  /  Preview 0.2",2,48,850,26,11,muted));
            root.Controls.Add(header,0,0);

            tabs.Dock=DockStyle.Fill; tabs.Font=Font;
            var setup=new TabPage("Configurer le scan"){BackColor=panel,Padding=new Padding(18)};
            var results=new TabPage("Observations"){BackColor=panel,Padding=new Padding(12)};
            tabs.TabPages.Add(setup); tabs.TabPages.Add(results);
            root.Controls.Add(tabs,0,1);

            settings.Dock=DockStyle.Fill; settings.AutoScroll=true; setup.Controls.Add(settings);
            // Two columns split 64/36 over eight rows: warning, case code with budget, roots
            // label, roots list with its buttons, options, scope text, consent, and the elevation
            // row.
            var left=new TableLayoutPanel(){Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,RowCount=8};
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,64));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,36));
            settings.Controls.Add(left);

            var warning=NewLabel("Les observations sont des faits a verifier. Ni verdict automatique, ni garantie de PC sans cheat.",accent);
            warning.Margin=new Padding(0,0,0,16); left.Controls.Add(warning,0,0); left.SetColumnSpan(warning,2);
            // At most 40 characters are accepted here. Start trims the text before putting it in
            // ScanOptions.CaseCode.
            var caseLine=new FlowLayoutPanel(){AutoSize=true,Dock=DockStyle.Fill}; caseLine.Controls.Add(NewLabel("Code dossier",muted)); caseCode.Width=170; caseCode.MaxLength=40; StyleInput(caseCode); caseLine.Controls.Add(caseCode); left.Controls.Add(caseLine,0,1);
            // Limited to 1–240 with a default of 30. Start casts the decimal value to int for
            // ScanOptions.Minutes.
            var budget=new FlowLayoutPanel(){AutoSize=true,Dock=DockStyle.Fill}; budget.Controls.Add(NewLabel("Budget fichiers (min)",muted)); minutes.Minimum=1; minutes.Maximum=240; minutes.Value=30; minutes.Width=75; budget.Controls.Add(minutes); left.Controls.Add(budget,1,1);
            var rootsLabel=NewLabel("Dossiers examines (en-tetes, identite et hashes de programmes)",ink); rootsLabel.Margin=new Padding(0,14,0,6); left.Controls.Add(rootsLabel,0,2); left.SetColumnSpan(rootsLabel,2);
            roots.Dock=DockStyle.Fill; roots.Height=155; roots.CheckOnClick=true; roots.HorizontalScrollbar=true; roots.BackColor=bg; roots.ForeColor=ink; roots.BorderStyle=BorderStyle.FixedSingle; left.Controls.Add(roots,0,3);
            var rootButtons=new FlowLayoutPanel(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,AutoSize=true};
            // AddRoot deduplicates, so choosing a folder that is already listed just checks it
            // again.
            var add=Button("Ajouter un dossier",170); add.Click += delegate {
                using(var browser=new FolderBrowserDialog()){
                    browser.Description="Choisissez le dossier a examiner";
                    if(browser.ShowDialog()==DialogResult.OK) AddRoot(browser.SelectedPath);
                }
            }; rootButtons.Controls.Add(add);
            // Only fixed drives that report IsReady are added. Removable, network and not-ready
            // drives are skipped.
            var drives=Button("Tous les disques locaux",190); drives.Click += delegate { foreach(var drive in DriveInfo.GetDrives()) if(drive.DriveType==DriveType.Fixed && drive.IsReady) AddRoot(drive.RootDirectory.FullName); }; rootButtons.Controls.Add(drives);
            // This only unticks the entries and keeps them listed. Start reads CheckedItems alone,
            // so unticked folders are left out of the scan.
            var clear=Button("Decocher les dossiers",190); clear.Click += delegate { for(var i=0;i<roots.Items.Count;i++) roots.SetItemChecked(i,false); }; rootButtons.Controls.Add(clear);
            left.Controls.Add(rootButtons,1,3);
            var optionStack=new FlowLayoutPanel(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,AutoSize=true,Margin=new Padding(0,12,0,6)};
            // Ticking this does not grant deep consent by itself. Start shows a separate Yes/No
            // dialog every time, and only a Yes sets FullConsent.
            full.Text="Moteur approfondi (confirmation detaillee avant chaque scan)"; full.AutoSize=true; full.ForeColor=ink; optionStack.Controls.Add(full);
            archives.Text="Inspecter les noms des entrees ZIP (sans extraction)"; archives.AutoSize=true; archives.Checked=true; optionStack.Controls.Add(archives);
            streams.Text="Inspecter les en-tetes des flux NTFS nommes"; streams.AutoSize=true; streams.Checked=true; optionStack.Controls.Add(streams);
            hashAll.Text="Hasher tous les fichiers (plus lent; limite de 256 Mio par fichier)"; hashAll.AutoSize=true; optionStack.Controls.Add(hashAll);
            memory.Text="Carte memoire FiveM (experimental, metadonnees uniquement)"; memory.AutoSize=true; optionStack.Controls.Add(memory);
            left.Controls.Add(optionStack,0,4); left.SetColumnSpan(optionStack,2);
            var boundaries=NewLabel("Le moteur lit les processus, traces d'execution, journaux, services, demarrage, pilotes, reglages de securite et artefacts FiveM. La carte memoire optionnelle lit les types/protections des regions FiveM, jamais leur contenu. Le scan fichiers lit les dossiers coches. Les rapports peuvent contenir des noms de programmes et chemins; les noms d'utilisateur dans les chemins sont masques. Le mode tous les hashes lit chaque fichier jusqu'a 256 Mio pour calculer son empreinte. Aucun envoi automatique, aucune suppression. Le partage se fait avec un bouton et une confirmation separes. Les rapports sont sauvegardes localement.",muted);
            boundaries.MaximumSize=new Size(970,0); boundaries.Margin=new Padding(0,8,0,12); left.Controls.Add(boundaries,0,5); left.SetColumnSpan(boundaries,2);
            // Start refuses to run while this is unticked. Its finally block unticks it again, so
            // every scan needs a fresh tick.
            consent.Text="J'ai lu le perimetre ci-dessus et j'autorise ce scan sur ce PC."; consent.AutoSize=true; consent.ForeColor=accent; left.Controls.Add(consent,0,6); left.SetColumnSpan(consent,2);
            var bottomLeft=new FlowLayoutPanel(){AutoSize=true,Dock=DockStyle.Fill,Margin=new Padding(0,14,0,0)};
            // Elevated() is checked once, here at construction. It decides both whether the
            // relaunch button is enabled and which label text is shown.
            admin=Button("Relancer en administrateur",225); admin.Enabled=!Elevated(); admin.Click+=Elevate; bottomLeft.Controls.Add(admin); bottomLeft.Controls.Add(NewLabel(Elevated()?"Administrateur: oui":"Sans elevation: certains controles seront non mesures",muted));
            left.Controls.Add(bottomLeft,0,7); left.SetColumnSpan(bottomLeft,2);

            var local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var profile=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The default roots are added only if they exist on this machine, and AddRoot leaves
            // each one checked.
            foreach(var path in new[]{Path.Combine(local,"FiveM"),Path.Combine(local,"FiveM for GTAV Enhanced"),Path.Combine(profile,"Downloads"),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Path.GetTempPath()})
                if(Directory.Exists(path)) AddRoot(path);

            // Three rows: a 35 px hint line, then the grid with 55% of the remaining height and
            // the details box with 45%.
            var resultLayout=new TableLayoutPanel(){Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
            resultLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,35)); resultLayout.RowStyles.Add(new RowStyle(SizeType.Percent,55)); resultLayout.RowStyles.Add(new RowStyle(SizeType.Percent,45));
            results.Controls.Add(resultLayout);
            resultLayout.Controls.Add(NewLabel("Selectionnez une ligne. Le rapport HTML contient tous les details et les limites.",muted),0,0);
            grid.Dock=DockStyle.Fill; grid.ReadOnly=true; grid.AllowUserToAddRows=false; grid.AllowUserToDeleteRows=false; grid.MultiSelect=false;
            grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; grid.BackgroundColor=bg; grid.BorderStyle=BorderStyle.None; grid.RowHeadersVisible=false;
            grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; grid.DefaultCellStyle.BackColor=panel; grid.DefaultCellStyle.ForeColor=ink;
            grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(41,71,83); grid.DefaultCellStyle.SelectionForeColor=Color.White;
            grid.ColumnHeadersDefaultCellStyle.BackColor=bg; grid.ColumnHeadersDefaultCellStyle.ForeColor=ink; grid.EnableHeadersVisualStyles=false;
            grid.Columns.Add("source","Source"); grid.Columns.Add("state","Etat"); grid.Columns.Add("title","Observation");
            // Fill weights of 18/18/64 give the observation title most of the width.
            grid.Columns[0].FillWeight=18; grid.Columns[1].FillWeight=18; grid.Columns[2].FillWeight=64; resultLayout.Controls.Add(grid,0,1);
            details.Dock=DockStyle.Fill; details.Multiline=true; details.ReadOnly=true; details.ScrollBars=ScrollBars.Both; details.BackColor=bg; details.ForeColor=ink; details.Font=new Font("Consolas",9);
            resultLayout.Controls.Add(details,0,2);
            // Tag holds the value stored by AddRow, and the details box shows it as written by
            // Json.Write. The count check covers the moment when Populate clears the rows and
            // nothing is selected.
            grid.SelectionChanged += delegate { if(grid.SelectedRows.Count>0) details.Text=Json.Write(grid.SelectedRows[0].Tag); };

            status.Dock=DockStyle.Fill; status.Text="Pret. Le scan demarre uniquement apres votre consentement."; status.TextAlign=ContentAlignment.MiddleLeft; status.ForeColor=muted; root.Controls.Add(status,0,2);
            bar.Dock=DockStyle.Fill; root.Controls.Add(bar,0,3);
            var actions=new FlowLayoutPanel(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight,Padding=new Padding(0,8,0,0)};
            start=Button("Demarrer le scan",150); start.BackColor=accent; start.ForeColor=bg; start.Click+=Start; actions.Controls.Add(start);
            // Cancelling only signals the token, so the scan stops when Runner.Run next observes
            // it. The button disables itself so the request is sent once, and Start later reports
            // a partial result.
            cancel=Button("Arreter",80); cancel.Enabled=false; cancel.Click+=delegate { cancellation.Cancel(); status.Text="Arret demande. Attente de la lecture en cours; rapport partiel conserve."; cancel.Enabled=false; }; actions.Controls.Add(cancel);
            open=Button("Ouvrir le rapport",140); open.Enabled=false; open.Click+=delegate { OpenReport(); }; actions.Controls.Add(open);
            export=Button("Exporter une copie",150); export.Enabled=false; export.Click+=Export; actions.Controls.Add(export);
            upload=Button("Envoyer au staff",150); upload.Enabled=false; upload.Click+=Upload; actions.Controls.Add(upload);
            var about=Button("A propos",85); about.Click+=delegate { MessageBox.Show("PellaVik 0.2.0-preview\nCompanion independant, non affilie a Echo, Ocean ou Aeterna.\n\nMoteur Aeterna Rongroi 0.13.0 inchange, GPL-3.0-or-later et conditions NOTICE. Explications CC-BY-SA-4.0; donnees LOLDrivers Apache-2.0. Sources et licences fournies.\n\nAucune garantie de detection complete. Les resultats doivent etre examines humainement.\nWindows 10/11 x64, .NET Framework 4.8.","A propos"); }; actions.Controls.Add(about);
            root.Controls.Add(actions,0,4);
            // During an upload, closing is refused outright. During a scan, closing is refused but
            // cancellation is requested. Once Start's finally block clears running, a second close
            // succeeds.
            FormClosing += delegate(object sender,FormClosingEventArgs e){
                if(uploading){e.Cancel=true;status.Text="Envoi en cours; attendez la confirmation avant de fermer.";return;}
                if(running){e.Cancel=true;cancellation.Cancel();status.Text="Arret du scan en cours. Fermez apres la sauvegarde du rapport partiel.";}
            };
        }

        Label NewLabel(string text,Color color){return new Label(){Text=text,ForeColor=color,AutoSize=true,Margin=new Padding(0,4,10,4)};}
        Label LabelAt(string text,int x,int y,int w,int h,float size,Color color){return new Label(){Text=text,Location=new Point(x,y),Size=new Size(w,h),Font=new Font("Segoe UI",size,FontStyle.Bold),ForeColor=color};}
        Button Button(string text,int width){return new Button(){Text=text,Width=width,Height=34,FlatStyle=FlatStyle.Flat,BackColor=panel,ForeColor=ink,Margin=new Padding(0,0,8,6),Cursor=Cursors.Hand};}
        void StyleInput(TextBox t){t.BackColor=bg;t.ForeColor=ink;t.BorderStyle=BorderStyle.FixedSingle;}
        /// <summary>
        /// Paths are normalised with GetFullPath and compared case-insensitively. For example,
        /// "C:\Temp\..\Data" becomes "C:\Data" and matches an existing "c:\data", which is checked
        /// again instead of being added twice.
        /// </summary>
        void AddRoot(string path){var full=Path.GetFullPath(path);for(var i=0;i<roots.Items.Count;i++)if(string.Equals((string)roots.Items[i],full,StringComparison.OrdinalIgnoreCase)){roots.SetItemChecked(i,true);return;}roots.Items.Add(full,true);}
        /// <summary>
        /// Asks whether the current process token belongs to the built-in Administrators role. The
        /// result decides how the elevation button and label look.
        /// </summary>
        bool Elevated(){using(var identity=WindowsIdentity.GetCurrent()){return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);}}
        /// <summary>
        /// Relaunches this executable through the shell with the "runas" verb and closes this
        /// window only if Process.Start returns without throwing. A Win32Exception with native code
        /// 1223 is swallowed silently, and any other code is shown to the user.
        /// </summary>
        void Elevate(object sender,EventArgs e){try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath){UseShellExecute=true,Verb="runas",WorkingDirectory=home});Close();}catch(System.ComponentModel.Win32Exception error){if(error.NativeErrorCode!=1223)MessageBox.Show(error.Message);}}
        /// <summary>
        /// An async void handler, so exceptions must be caught inside it. Each guard dialog below
        /// returns before any state changes, which means a refusal leaves the form exactly as it
        /// was.
        /// </summary>
        async void Start(object sender,EventArgs ev){
            if(!consent.Checked){MessageBox.Show("Cochez le consentement apres avoir lu le perimetre.","Consentement requis");return;}
            // Consent is set to true because the checkbox test above has already passed.
            // MemoryConsent copies the experimental memory-map checkbox.
            var options=new ScanOptions{Consent=true,CaseCode=caseCode.Text.Trim(),Minutes=(int)minutes.Value,InspectArchives=archives.Checked,InspectStreams=streams.Checked,HashAllFiles=hashAll.Checked,MemoryConsent=memory.Checked};
            foreach(var item in roots.CheckedItems) options.Roots.Add((string)item);
            if(full.Checked){
                // The default button is No (Button2). Any answer other than Yes aborts the whole
                // start rather than falling back to a standard scan.
                if(MessageBox.Show("Autoriser le moteur approfondi pour CE scan ?\n\nEn plus du mode standard, il lit :\n\n- Les dossiers de cache de chaque serveur FiveM Enhanced (identifiants masques dans le rapport).\n- Les commandes de l'historique PowerShell et certains journaux de scripts : seuls les types d'actions, nombres et horaires sont conserves, jamais le texte des commandes. Les sites de telechargement restent masques.\n- Les fichiers des programmes enregistres par Windows : contenu, hash, signature, nom de version, zone de telechargement; jusqu'a 90 secondes pour ce collecteur.\n- Le journal de changements du disque Windows pour les suppressions et renommages de ces fichiers.\n\nLa lecture peut mettre a jour les dates de dernier acces. Rien n'est envoye. NON annule le demarrage; vous pouvez decocher le mode approfondi.","Consentement au scan approfondi",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
                options.FullConsent=true;
            }
            // The && short-circuits, so this question is asked only when no folder is checked.
            if(options.Roots.Count==0&&MessageBox.Show("Aucun dossier coche. Executer seulement le moteur forensic ?","Perimetre fichiers vide",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            running=true;cancellation=new CancellationTokenSource();
            // Disabling the settings panel locks every option control at once. Clearing report and
            // savedPath stops a failed run from leaving an old report behind for the action
            // buttons.
            start.Enabled=false;settings.Enabled=false;cancel.Enabled=true;open.Enabled=false;export.Enabled=false;upload.Enabled=false;bar.Style=ProgressBarStyle.Marquee;report=null;savedPath=null;
            // The finally block runs after success, error or cancellation. It clears running,
            // re-enables the settings and start, resets the bar, unticks consent and disposes the
            // token source.
            try{
                var token=cancellation.Token;
                // The callback is invoked on the worker thread, and BeginInvoke posts the status
                // update to the UI thread without blocking the worker. The IsDisposed check skips
                // posting once the form is gone.
                var progress=new Action<string>(message=>{if(!IsDisposed)BeginInvoke((Action)delegate{status.Text=message;});});
                // Task.Run keeps the window responsive while the scan runs. The await resumes on
                // the UI thread, so the following lines can touch controls directly.
                report=await Task.Run(()=>Runner.Run(home,options,token,progress));
                var defaultOutput=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PellaVik","Reports");
                // A save failure is caught on its own, so the in-memory report is still shown, and
                // Export and Upload stay usable.
                try{savedPath=Runner.Save(home,report,defaultOutput);}catch(Exception saveError){MessageBox.Show("Rapport en memoire, sauvegarde locale impossible: "+saveError.Message+"\nUtilisez Exporter une copie.","Sauvegarde");}
                Populate();tabs.SelectedIndex=1;
                // Runner.Run can return normally after cancellation, so the token state decides
                // whether the status says finished or partial.
                status.Text=(token.IsCancellationRequested?"Scan arrete — rapport partiel. ":"Scan termine — examinez les limites. ")+(savedPath==null?"Utilisez Exporter une copie.":"Rapport local sauvegarde.");
                // Open needs a saved file, while Export and Upload only need the report in memory.
                open.Enabled=savedPath!=null;export.Enabled=true;upload.Enabled=true;
            }catch(Exception error){status.Text="Scan non termine: "+error.Message;MessageBox.Show(error.Message,"Erreur de scan",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            finally{running=false;settings.Enabled=true;start.Enabled=true;cancel.Enabled=false;bar.Style=ProgressBarStyle.Blocks;bar.Value=0;consent.Checked=false;cancellation.Dispose();}
        }
        /// <summary>
        /// Also an async void handler. A scan in progress or a missing report makes it return at
        /// once, and the buttons it disables are restored in its finally block.
        /// </summary>
        async void Upload(object sender,EventArgs e){
            if(report==null||running)return;
            using(var dialog=new Form{Text="Partager le rapport avec votre staff",Size=new Size(650,290),StartPosition=FormStartPosition.CenterParent,BackColor=bg,ForeColor=ink,Font=Font,MinimizeBox=false,MaximizeBox=false,FormBorderStyle=FormBorderStyle.FixedDialog}){
                var label=new Label{Text="Ouvrez d'abord votre lien de scan dans le navigateur et associez-le a votre compte Discord. Puis collez ce lien HTTPS ici.",AutoSize=false,Location=new Point(20,20),Size=new Size(590,60)};
                var input=new TextBox{Location=new Point(20,90),Size=new Size(590,30)};StyleInput(input);
                var ok=Button("Continuer",140);ok.Location=new Point(20,150);ok.DialogResult=DialogResult.OK;
                var cancelButton=Button("Annuler",120);cancelButton.Location=new Point(180,150);cancelButton.DialogResult=DialogResult.Cancel;
                dialog.Controls.AddRange(new Control[]{label,input,ok,cancelButton});dialog.AcceptButton=ok;dialog.CancelButton=cancelButton;
                // Cancelling or closing the link dialog returns here, before any state changes.
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                try{
                    // ValidateLink either returns a Uri or throws. A throw lands in the catch
                    // below, which resets the buttons and shows the message.
                    var link=UploadApi.ValidateLink(input.Text.Trim());
                    if(MessageBox.Show("Envoyer ce rapport a :\n"+link.GetLeftPart(UriPartial.Authority)+"\n\nLe staff autorise pourra lire les observations, noms de programmes, chemins masques et limites. Le rapport restera dans votre historique jusqu'a suppression par le proprietaire ou expiration de la conservation configuree. Aucun fichier decouvert n'est envoye.\n\nAutoriser cet envoi ?","Confirmation du partage",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
                    // Start is disabled so a new scan cannot replace report while it is being
                    // sent.
                    uploading=true;upload.Enabled=false;start.Enabled=false;status.Text="Envoi du rapport par HTTPS...";
                    // Send runs on a worker task. The string it returns is shown as the server's
                    // confirmation.
                    var message=await Task.Run(()=>UploadApi.Send(report,link));
                    status.Text="Rapport recu par le serveur.";MessageBox.Show(message,"Envoi confirme");
                }catch(Exception error){status.Text="Envoi non confirme; export local conserve.";MessageBox.Show(error.Message,"Envoi");}finally{uploading=false;upload.Enabled=report!=null;start.Enabled=true;}
            }
        }

        /// <summary>
        /// Rebuilds the grid in a fixed order: memory findings, the memory summary, forensic
        /// evidence, file findings, then two coverage rows. Start calls it inside its try block, so
        /// a failure here is reported as a scan error even though the report was already saved.
        /// </summary>
        void Populate(){
            grid.Rows.Clear();
            // This branch of the report feeds both the per-finding rows and the summary row that
            // follows them.
            var memory=Json.Get(report,"memory");
            foreach(var finding in Json.Arr(Json.Get(memory,"findings")))AddRow("Memoire","found",Json.Str(Json.Get(finding,"meaning")),finding);
            AddRow("Memoire",Json.Str(Json.Get(memory,"status")),"Carte memoire: perimetre et limites",memory);
            // The catalogue is read from disk on every call and keyed by rule identifier.
            var path=Path.Combine(home,"data","rule-catalogue.json");var catalogue=Json.Parse(File.ReadAllText(path));
            var engine=Json.Get(report,"engine");var view=Json.Get(engine,"view");
            foreach(var evidence in Json.Arr(Json.Get(view,"evidence"))){
                // Each evidence item's rule_id selects its explanation. The row carries both
                // together so the details pane can show them side by side.
                var explanation=Json.Get(catalogue,Json.Str(Json.Get(evidence,"rule_id")));
                AddRow("Forensic",Json.Str(Json.Get(evidence,"state")),
                    Json.Str(Json.Get(explanation,"title")),
                    Json.Map("evidence",evidence,"explanation",explanation));
            }
            // Every file finding becomes one row titled with its id and path, with the finding
            // itself as its Tag.
            var files=Json.Get(report,"files");
            foreach(var finding in Json.Arr(Json.Get(files,"findings")))
                AddRow("Fichiers","found",Json.Str(Json.Get(finding,"id"))+" — "+Json.Str(Json.Get(finding,"path")),finding);
            // The coverage rows collect selected fields into a new map. Json.Map takes alternating
            // key and value arguments.
            AddRow("Couverture",Json.Str(Json.Get(engine,"status")),"Moteur: etat, limites et provenance",
                Json.Map("status",Json.Get(engine,"status"),"reason",Json.Get(engine,"reason"),"scope",Json.Get(view,"scope"),"hidden",Json.Get(view,"hidden")));
            AddRow("Couverture",Json.Str(Json.Get(files,"status")),"Fichiers: perimetre et lectures impossibles",
                Json.Map("status",Json.Get(files,"status"),"roots",Json.Get(files,"roots"),"gap_counts",Json.Get(files,"gap_counts"),"limits",Json.Get(files,"limits")));
        }
        /// <summary>
        /// The value is stored in the row's Tag, so the grid's SelectionChanged handler can show it
        /// in the details box.
        /// </summary>
        void AddRow(string source,string state,string title,object value){int row=grid.Rows.Add(source,state,title);grid.Rows[row].Tag=value;}
        /// <summary>
        /// savedPath has no extension, so ".html" is appended and the file opens through the
        /// shell's default handler. Errors are shown in a message box rather than thrown.
        /// </summary>
        void OpenReport(){if(savedPath!=null){try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(savedPath+".html"){UseShellExecute=true});}catch(Exception e){MessageBox.Show(e.Message);}}}
        /// <summary>
        /// Saves another copy into a folder the user picks, using the same Runner.Save. savedPath
        /// is left unchanged, so the open button still opens the copy saved automatically.
        /// </summary>
        void Export(object sender,EventArgs e){
            if(report==null)return;
            using(var dialog=new FolderBrowserDialog{Description="Enregistrer les copies HTML, JSON et SHA256 du rapport"}){
                if(dialog.ShowDialog()==DialogResult.OK){
                    try{
                        string saved=Runner.Save(home,report,dialog.SelectedPath);
                        // Runner.Save returns a base path, and the three listed files share it
                        // with different extensions.
                        MessageBox.Show("Copies enregistrees:\n"+saved+".html\n"+saved+".json\n"+saved+".sha256\n\nRevoyez les donnees avant de les partager.","Export local");
                    }catch(Exception error){MessageBox.Show(error.Message);}
                }
            }
        }
    }
}
