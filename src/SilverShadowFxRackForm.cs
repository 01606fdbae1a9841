/*
 * Builds a Windows Forms editor for a six-slot voice effects rack held in one
 * SilverShadowRackSettings object, `current`. The editor has two views over that object: a simple
 * panel of preset buttons with a strength slider, and an advanced, scrolling list of per-slot
 * rows. Every user edit changes `current` and then calls Publish, which hands a Clone of it to the
 * owner's callback. RefreshRows copies `current` back into the controls while the `busy` flag is
 * set, so their change handlers do not write back or publish again. The simple strength slider
 * scales the mix values saved by RememberSimpleBaseline, so that method must run whenever
 * `current` is replaced.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

public sealed class SilverShadowFxRackForm : Form
{
    /// <summary>
    /// Palette shared by the form, the buttons and the owner-drawn combo boxes: background, tile,
    /// foreground text and accent.
    /// </summary>
    readonly Color bg = Color.FromArgb(10,18,25), tile = Color.FromArgb(24,40,53), fg = Color.FromArgb(224,239,242), cyan = Color.FromArgb(39,197,221);
    SilverShadowRackSettings current;

    readonly Action<SilverShadowRackSettings> changed;
    readonly Action backToRadio;
    readonly Button toRadio = new Button();
    readonly Panel scrolling = new Panel();
    readonly Panel simplePanel = new Panel();
    readonly TrackBar simpleIntensity = new TrackBar();
    Label simpleStrength = new Label(), simpleDescription = new Label();
    readonly Button toggleDetails = new Button();
    /// <summary>
    /// Per-slot mix values captured by RememberSimpleBaseline; the strength slider scales these
    /// values, not the live ones, so repeated moves do not compound.
    /// </summary>
    readonly int[] baseMix = new int[6];
    /// <summary>
    /// False shows the simple panel and true shows the advanced rows; both panels share the same
    /// bounds, so only one is visible at a time.
    /// </summary>
    bool detailsVisible;
    readonly ComboBox templates = new ComboBox();
    readonly CheckBox enable = new CheckBox();
    readonly Button save = new Button(), load = new Button(), reset = new Button(), close = new Button();
    readonly ComboBox[] effects = new ComboBox[6];
    readonly CheckBox[] active = new CheckBox[6];
    readonly TrackBar[] mixes = new TrackBar[6], amounts = new TrackBar[6];
    readonly Label[] mixLabels = new Label[6], amountLabels = new Label[6];
    readonly Panel[] rows = new Panel[6];
    readonly Button[] up = new Button[6], down = new Button[6];
    /// <summary>
    /// Set while code writes values into controls, so their change handlers return before touching
    /// `current` or calling Publish.
    /// </summary>
    bool busy;
    Label message;

    public SilverShadowFxRackForm(SilverShadowRackSettings initial, Action<SilverShadowRackSettings> onChanged, Action onBackToRadio)
    {
        changed = onChanged; backToRadio = onBackToRadio;
        // A null initial value starts from default settings; otherwise the form edits the result
        // of Clone rather than the caller's object.
        current = initial == null ? new SilverShadowRackSettings() : initial.Clone();
        Text = "Silver Shadow | EENVOUDIGE STEMEFFECTEN (privé-test)";
        BackColor = bg; ForeColor = fg;
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Clamps width to 700..750 and height to 430..690: a 1920x1040 working area gives 750x690,
        // while a 720x600 one gives 700x536.
        ClientSize = new Size(Math.Min(750, Math.Max(700, wa.Width - 70)), Math.Min(690, Math.Max(430, wa.Height - 64)));
        MinimumSize = new Size(735, 480);
        FormBorderStyle = FormBorderStyle.Sizable; MinimizeBox = true; MaximizeBox = true; ShowInTaskbar = true; KeyPreview = true;
        // KeyPreview lets Ctrl+R reach the form even when a child control has focus; Handled and
        // SuppressKeyPress keep the key from that control.
        KeyDown += (sender, e) => { if (e.Control && e.KeyCode == Keys.R) { if (backToRadio != null) backToRadio(); e.Handled=true; e.SuppressKeyPress=true; } };
        StartPosition = FormStartPosition.Manual;
        Location = new Point(wa.Left + 22, wa.Top + 20);

        Label title = NewLabel("STEMEFFECTEN  |  KIES EN GEBRUIK", 15f, cyan, true);
        title.SetBounds(16,7, ClientSize.Width-32,37); title.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; Controls.Add(title);
        Label p = NewLabel("Profiel", 9f, fg, true); p.SetBounds(17,53,61,31); Controls.Add(p);
        templates.DropDownStyle = ComboBoxStyle.DropDownList; DarkCombo(templates);
        templates.Items.AddRange(SilverShadowRackSettings.Presets);
        templates.SetBounds(81,52,197,34);
        // Ignored while busy and for the "Manual / Custom" entry; any other entry replaces the
        // whole rack with that preset and re-baselines the strength slider.
        templates.SelectedIndexChanged += delegate { if(!busy && templates.SelectedIndex>=0 && templates.SelectedItem.ToString()!="Manual / Custom"){ current=SilverShadowRackSettings.CreatePreset(templates.SelectedItem.ToString()); RememberSimpleBaseline(); RefreshRows(); Publish(); UpdateSimpleDescription(templates.SelectedItem.ToString()); } };
        Controls.Add(templates);
        MakeButton(load, "LADEN .SSFX", 120); load.SetBounds(287,52,120,34); load.Click += delegate { LoadPreset(); }; Controls.Add(load);
        MakeButton(save, "OPSLAAN .SSFX", 131); save.SetBounds(414,52,131,34); save.Click += delegate { SavePreset(); }; Controls.Add(save);
        enable.Text = "RACK AAN"; enable.Font=new Font("Segoe UI",10f,FontStyle.Bold); enable.ForeColor=cyan; enable.BackColor=bg; enable.AutoSize=false;
        enable.SetBounds(563,52,137,35);
        // Only the master flag changes here; the slots keep their own Enabled values.
        enable.CheckedChanged += delegate { if(!busy){current.Enabled=enable.Checked; Publish();} };
        Controls.Add(enable);

        // The advanced rows panel, filled by BuildRow and positioned by LayoutRows.
        scrolling.SetBounds(11,103,ClientSize.Width-22,ClientSize.Height-172);
        scrolling.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        scrolling.AutoScroll = true; scrolling.BackColor = bg; Controls.Add(scrolling);
        for (int i=0;i<6;i++) BuildRow(i);

        simplePanel.SetBounds(11,103,ClientSize.Width-22,ClientSize.Height-172);
        simplePanel.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right; simplePanel.AutoScroll=true; simplePanel.BackColor=bg; Controls.Add(simplePanel);
        string[] names=new string[]{"Leeg / Bypass","Broadcast Warmth","Shadow Doubler","Vintage AM","Alien Signal","Lo-Fi Radio","Tremolo Voice"};
        string[] labels=new string[]{"NORMAAL / UIT","STUDIOSTEM","DUBBELE STEM","AM-RADIO","ALIEN","LO-FI","TREMOLO"};
        for (int i=0;i<names.Length;i++) {
            string name=names[i]; int col=i%3, row=i/3;
            // Three buttons per row: index 4 gives col 1, row 1, so bounds start at x=228, y=64.
            Button b=new Button(); MakeButton(b, labels[i],180); b.SetBounds(14+col*214,18+row*46,202,40);
            b.Click += delegate { ChooseSimplePreset(name); }; simplePanel.Controls.Add(b);
        }
        simpleDescription = NewLabel("Kies een effect hierboven. Stemhoogte blijft in Voice Studio.", 10f, fg, false);
        simpleDescription.SetBounds(17,163,650,44); simplePanel.Controls.Add(simpleDescription);
        simpleStrength = NewLabel("STERKTE: 100%", 10f, cyan, true); simpleStrength.SetBounds(18,215,165,31); simplePanel.Controls.Add(simpleStrength);
        simpleIntensity.Minimum=0; simpleIntensity.Maximum=100; simpleIntensity.TickStyle=TickStyle.None; simpleIntensity.Value=100;
        simpleIntensity.BackColor=bg; simpleIntensity.AutoSize=false; simpleIntensity.SetBounds(183,217,455,27);
        // Scales only enabled slots from the baseline, rounded and clamped to 0..100: a baseline
        // mix of 60 at strength 50 gives round(30.0)=30. Disabled slots keep their mix.
        simpleIntensity.ValueChanged += delegate { if(!busy){ for(int i=0;i<6;i++) if(current.Slots[i].Enabled) current.Slots[i].Mix=Math.Max(0,Math.Min(100,(int)Math.Round(baseMix[i]*simpleIntensity.Value/100.0))); simpleStrength.Text="STERKTE: "+simpleIntensity.Value+"%"; RefreshRows(); Publish(); } };
        simplePanel.Controls.Add(simpleIntensity);
        Label note=NewLabel("Geen VST en geen externe software. Radio bedienen via het hoofdscherm.", 9f, fg, false); note.SetBounds(17,273,650,37); simplePanel.Controls.Add(note);
        simplePanel.Resize += delegate
        {
            int w = Math.Max(630, simplePanel.ClientSize.Width-35);
            // Relies on the seven preset buttons being the first seven children of simplePanel, in
            // the order they were added above.
            for(int i=0;i<names.Length;i++){ int c=i%3,r=i/3; simplePanel.Controls[i].SetBounds(14+c*(w/3),18+r*46,Math.Max(170,w/3-12),40); }
            simpleDescription.Width=w-17; simpleIntensity.SetBounds(183,217,Math.Max(300,w-202),27); note.Width=w-17; simplePanel.AutoScrollMinSize=new Size(650,302);
        };
        // Takes the starting slider baseline from the initial settings.
        RememberSimpleBaseline();

        message = NewLabel("FX blijft actief • Ctrl+R: terug naar radio • geen automatische PTT.", 9f, fg, false);
        message.SetBounds(14, ClientSize.Height-65, ClientSize.Width-316, 36);
        message.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; Controls.Add(message);
        MakeButton(toggleDetails, "GEAVANCEERD", 118);
        // Returning to the simple view re-baselines, so mix edits made in the advanced rows become
        // the new 100% point.
        toggleDetails.Click += delegate { detailsVisible=!detailsVisible; scrolling.Visible=detailsVisible; simplePanel.Visible=!detailsVisible; toggleDetails.Text=detailsVisible?"SIMPEL":"GEAVANCEERD"; if(!detailsVisible) RememberSimpleBaseline(); };
        toggleDetails.Anchor=AnchorStyles.Bottom|AnchorStyles.Left; toggleDetails.SetBounds(14,ClientSize.Height-62,118,36); Controls.Add(toggleDetails);
        scrolling.Visible=false;
        MakeButton(reset, "RESET RACK", 105);
        reset.Click += delegate { if(MessageBox.Show(this,"Alle FX Rack-slots uitschakelen?","Silver Shadow",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){ current=new SilverShadowRackSettings(); RememberSimpleBaseline(); RefreshRows(); Publish(); UpdateSimpleDescription("Leeg / Bypass"); } };
        reset.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
        MakeButton(toRadio, "RADIO / PTT", 108);
        toRadio.Click += delegate { if(backToRadio!=null) backToRadio(); }; toRadio.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
        MakeButton(close, "SLUITEN", 85);
        close.Click += delegate { Close(); }; close.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
        Controls.Add(reset); Controls.Add(toRadio); Controls.Add(close);

        // Resizing the window lays out the bottom buttons from the right edge and re-runs
        // LayoutRows. Resizing the scrolling panel re-runs LayoutRows on its own.
        scrolling.Resize += delegate { LayoutRows(); }; Resize += delegate
        {
            if(scrolling==null) return;
            toggleDetails.SetBounds(14, ClientSize.Height-62,118,36);
            reset.SetBounds(ClientSize.Width-319, ClientSize.Height-62, 108, 36);
            toRadio.SetBounds(ClientSize.Width-205, ClientSize.Height-62, 108, 36); close.SetBounds(ClientSize.Width-89, ClientSize.Height-62, 81, 36); LayoutRows();
        };
        // The same bottom-button positions as the Resize handler, applied once for the initial
        // size.
        reset.SetBounds(ClientSize.Width - 319, ClientSize.Height - 62, 108, 36);
        toRadio.SetBounds(ClientSize.Width - 205, ClientSize.Height - 62, 108, 36);
        close.SetBounds(ClientSize.Width - 89, ClientSize.Height - 62, 81, 36);
        // Selecting this entry raises SelectedIndexChanged while busy is false, so the handler
        // runs unless the entry is "Manual / Custom".
        templates.SelectedIndex=SilverShadowRackSettings.Presets.Length-1;
        RefreshRows(); LayoutRows(); UpdateSimpleDescription("Manual / Custom");
    }

    /// <summary>
    /// Prepares the form to be hosted as a child control: no border or taskbar entry, and the radio
    /// and close buttons are hidden.
    /// </summary>
    public void SetEmbeddedMode()
    {
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = Size.Empty;
        TopLevel = false;
        ClientSize = new Size(735, 515);
        toRadio.Visible = false;
        close.Visible = false;
        reset.SetBounds(ClientSize.Width - 124, ClientSize.Height - 62, 108, 36);
        // Registered after the constructor's Resize handler, so it runs second and its reset
        // position wins on every resize.
        Resize += delegate
        {
            toRadio.Visible = false; close.Visible = false;
            reset.SetBounds(ClientSize.Width - 124, ClientSize.Height - 62, 108, 36);
        };
    }

    /// <summary>
    /// Sets busy so that resetting the slider to 100 does not fire the rescale handler, then clears
    /// busy without restoring its earlier value.
    /// </summary>
    void RememberSimpleBaseline()
    {
        busy=true;
        for(int i=0;i<6;i++) baseMix[i]=current.Slots[i].Mix;
        simpleIntensity.Value=100; simpleStrength.Text="STERKTE: 100%";
        busy=false;
    }
    /// <summary>
    /// Replaces the rack with the named preset and mirrors the choice in the profile combo box when
    /// the name is among the Presets.
    /// </summary>
    void ChooseSimplePreset(string name)
    {
        current=SilverShadowRackSettings.CreatePreset(name); RememberSimpleBaseline();
        // Saves and restores busy around the combo selection so the combo's handler does not
        // rebuild the preset a second time.
        bool oldBusy=busy; busy=true; int idx=Array.IndexOf(SilverShadowRackSettings.Presets,name); if(idx>=0) templates.SelectedIndex=idx; busy=oldBusy;
        RefreshRows(); Publish(); UpdateSimpleDescription(name);
    }
    /// <summary>
    /// Names not listed fall back to the generic custom-settings text.
    /// </summary>
    void UpdateSimpleDescription(string name)
    {
        string d="Eigen instelling. Stemhoogte pas je in Voice Studio aan.";
        if(name=="Leeg / Bypass") d="Natuurlijk geluid, zonder extra rack-effecten.";
        else if(name=="Broadcast Warmth") d="Warme, volle studioklank voor normale gesprekken.";
        else if(name=="Shadow Doubler") d="Lichte dubbele stem met een subtiel chorus-effect.";
        else if(name=="Vintage AM") d="Smalle, klassieke AM-radioklank.";
        else if(name=="Alien Signal") d="Elektronische sciencefiction-stem met modulatie.";
        else if(name=="Lo-Fi Radio") d="Ruwe, korrelige portofoonachtige klank.";
        else if(name=="Tremolo Voice") d="Pulserende stem met ritmisch volume-effect.";
        simpleDescription.Text=d;
    }

    Label NewLabel(string text, float size, Color c, bool bold)
    { return new Label{Text=text,ForeColor=c,BackColor=Color.Transparent,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),TextAlign=ContentAlignment.MiddleLeft}; }
    void MakeButton(Button b, string text, int width) { b.Text=text; b.Width=width; b.Height=34; b.BackColor=tile; b.ForeColor=fg; b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderColor=Color.FromArgb(42,132,154); b.Font=new Font("Segoe UI",9f,FontStyle.Bold); }
    /// <summary>
    /// OwnerDrawFixed hands painting to DrawItem; the index check skips text when Index is -1, such
    /// as when nothing is selected.
    /// </summary>
    void DarkCombo(ComboBox cb) { cb.BackColor=tile; cb.ForeColor=fg; cb.DrawMode=DrawMode.OwnerDrawFixed; cb.ItemHeight=23; cb.DrawItem += delegate(object sender, DrawItemEventArgs e){ e.DrawBackground(); if(e.Index>=0 && e.Index<cb.Items.Count) TextRenderer.DrawText(e.Graphics, cb.Items[e.Index].ToString(), cb.Font, e.Bounds, fg, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); e.DrawFocusRectangle(); }; }

    void BuildRow(int i)
    {
        int index = i;
        Panel r = new Panel(); r.BackColor=tile; r.Height=78; scrolling.Controls.Add(r); rows[i]=r;
        active[i]=new CheckBox(); active[i].Text=(i+1)+"."; active[i].ForeColor=fg; active[i].BackColor=tile; active[i].Font=new Font("Segoe UI",9f,FontStyle.Bold);
        active[i].CheckedChanged += delegate { if(busy) return; current.Slots[index].Enabled=active[index].Checked; Publish(); }; r.Controls.Add(active[i]);
        effects[i]=new ComboBox(); effects[i].DropDownStyle=ComboBoxStyle.DropDownList; DarkCombo(effects[i]); effects[i].Items.AddRange(SilverShadowRackSettings.Effects);
        // Effect index 0 disables the slot and any other index enables it; RefreshRows then
        // updates that row's checkbox to match.
        effects[i].SelectedIndexChanged += delegate { if(busy) return; current.Slots[index].Effect=effects[index].SelectedIndex; current.Slots[index].Enabled=effects[index].SelectedIndex!=0; RefreshRows(); Publish(); }; r.Controls.Add(effects[i]);
        // The first row cannot move up and the last cannot move down.
        up[i]=new Button(); down[i]=new Button(); MakeButton(up[i],"▲",36); MakeButton(down[i],"▼",36); up[i].Enabled=i>0; down[i].Enabled=i<5;
        up[i].Click += delegate { Swap(index,index-1); }; down[i].Click += delegate { Swap(index,index+1); }; r.Controls.Add(up[i]); r.Controls.Add(down[i]);
        mixLabels[i]=NewLabel("Mix: 35%",9f,fg,false); r.Controls.Add(mixLabels[i]);
        mixes[i]=new TrackBar(); mixes[i].Minimum=0; mixes[i].Maximum=100; mixes[i].TickStyle=TickStyle.None; mixes[i].BackColor=tile; mixes[i].AutoSize=false;
        mixes[i].ValueChanged += delegate { if(busy) return; current.Slots[index].Mix=mixes[index].Value; mixLabels[index].Text="Mix: "+mixes[index].Value+"%"; Publish(); }; r.Controls.Add(mixes[i]);
        amountLabels[i]=NewLabel("Kleur: 50%",9f,fg,false); r.Controls.Add(amountLabels[i]);
        amounts[i]=new TrackBar(); amounts[i].Minimum=0; amounts[i].Maximum=100; amounts[i].TickStyle=TickStyle.None; amounts[i].BackColor=tile; amounts[i].AutoSize=false;
        amounts[i].ValueChanged += delegate { if(busy) return; current.Slots[index].Amount=amounts[index].Value; amountLabels[index].Text="Kleur: "+amounts[index].Value+"%"; Publish(); }; r.Controls.Add(amounts[i]);
    }
    /// <summary>
    /// Exchanges two slot entries; a target outside 0..5 is ignored. RefreshRows then redraws both
    /// rows from their new positions.
    /// </summary>
    void Swap(int a,int b) { if(b<0||b>=6) return; var t=current.Slots[a]; current.Slots[a]=current.Slots[b]; current.Slots[b]=t; RefreshRows(); Publish(); }
    void LayoutRows()
    {
        // Returns early until BuildRow has created the row panels.
        if(rows[0]==null) return;
        // Rows are at least 640 wide and sit 87 px apart. With a client width of 700: w=678 and
        // half=326, the mix bar is 223 wide, and the colour bar starts at x=424 with width 241.
        int w=Math.Max(640,scrolling.ClientSize.Width-22);
        for(int i=0;i<rows.Length;i++)
        {
            Panel r=rows[i]; r.SetBounds(2,2+i*87,w,79);
            active[i].SetBounds(12,7,41,32); effects[i].SetBounds(57,7,Math.Max(230,w-180),32); up[i].SetBounds(w-85,7,35,31); down[i].SetBounds(w-45,7,35,31);
            int half=(w-26)/2; mixLabels[i].SetBounds(13,44,77,26); mixes[i].SetBounds(89,44,Math.Max(100,half-103),30);
            amountLabels[i].SetBounds(half+5,44,92,26); amounts[i].SetBounds(half+98,44,Math.Max(100,w-half-111),30);
        }
        // The scroll extent covers all six rows: 2+6*87=524 px high.
        scrolling.AutoScrollMinSize=new Size(w+4,2+rows.Length*87);
    }
    /// <summary>
    /// Copies `current` into every control. The finally block clears busy even if a setter throws.
    /// </summary>
    void RefreshRows()
    {
        busy=true;
        try
        {
            enable.Checked=current.Enabled;
            for(int i=0;i<6;i++)
            {
                var slot=current.Slots[i];
                // Effect must be a valid index into the Effects list, and Mix and Amount must be
                // 0..100. Otherwise SelectedIndex or the TrackBar Value setter throws
                // ArgumentOutOfRangeException.
                active[i].Checked=slot.Enabled; effects[i].SelectedIndex=slot.Effect; mixes[i].Value=slot.Mix; amounts[i].Value=slot.Amount;
                mixLabels[i].Text="Mix: "+slot.Mix+"%"; amountLabels[i].Text="Kleur: "+slot.Amount+"%";
            }
        }
        finally { busy=false; }
    }
    /// <summary>
    /// Passes the owner the result of Clone rather than the form's own `current` instance.
    /// </summary>
    void Publish() { if(changed!=null) changed(current.Clone()); }
    void SavePreset()
    {
        using(var d=new SaveFileDialog())
        {
            // CreateDirectory does nothing if the folder already exists; calling it first ensures
            // the dialog's start folder is there.
            Directory.CreateDirectory(SilverShadowRackSettings.PresetFolder);
            d.InitialDirectory=SilverShadowRackSettings.PresetFolder; d.Filter="Silver Shadow FX Rack (*.ssfx)|*.ssfx"; d.FileName="Mijn_Voice_FX.ssfx";
            if(d.ShowDialog(this)!=DialogResult.OK) return;
            // The status label changes only after Save returns; any exception is shown in a
            // message box instead.
            try { current.Save(d.FileName); message.Text="Opgeslagen: "+Path.GetFileName(d.FileName); }
            catch(Exception ex){ MessageBox.Show(this,ex.Message,"Opslaan mislukt"); }
        }
    }
    void LoadPreset()
    {
        using(var d=new OpenFileDialog())
        {
            Directory.CreateDirectory(SilverShadowRackSettings.PresetFolder);
            d.InitialDirectory=SilverShadowRackSettings.PresetFolder; d.Filter="Silver Shadow FX Rack (*.ssfx)|*.ssfx";
            if(d.ShowDialog(this)!=DialogResult.OK) return;
            // If Load throws, the assignment never happens and `current` keeps its previous
            // settings. On success the form re-baselines, redraws, publishes and shows the custom
            // description.
            try { current=SilverShadowRackSettings.Load(d.FileName); RememberSimpleBaseline(); RefreshRows(); Publish(); UpdateSimpleDescription("Manual / Custom"); message.Text="Geladen: "+Path.GetFileName(d.FileName); }
            catch(Exception ex){ MessageBox.Show(this,ex.Message,"Preset ongeldig"); }
        }
    }
}
