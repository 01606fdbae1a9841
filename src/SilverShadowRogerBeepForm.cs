/*
 * A WinForms dialog for managing the roger-beep library and its settings: enable flag, TX output
 * device, volume, start and tail milliseconds. Settings leave the form only through the save
 * callback given to the constructor, which SetTxLocked and the optional allowChanges predicate can
 * block. Preview renders the selected file to a temporary WAV and plays it on a PC output.
 * StopPreview releases that player and deletes the temp file before a delete, a save, a new
 * preview, and on closing. RefreshList rebuilds the list from the library folder after imports and
 * removals.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public sealed class SilverShadowRogerBeepForm:Form
{
    readonly ListBox list=new ListBox();readonly ComboBox txOutput=new ComboBox(),previewOutput=new ComboBox();readonly CheckBox enabled=new CheckBox();
    readonly NumericUpDown volume=new NumericUpDown(),gap=new NumericUpDown(),tail=new NumericUpDown();readonly Label status=new Label();
    /// <summary>
    /// Called as (enabled, path, output device, volume, start ms, tail ms).
    /// </summary>
    readonly Action<bool,string,string,int,int,int> save;
    readonly Func<bool> canSaveNow;
    bool txLocked;
    Button importButton,removeButton,applyButton;
    /// <summary>
    /// preview and previewTemp belong together; an empty previewTemp means no temporary file
    /// exists.
    /// </summary>
    readonly string originalSelection;SilverShadowWavePlayer preview;string previewTemp="";
    /// <summary>
    /// When set, the VOICE TAB button calls this instead of closing the form.
    /// </summary>
    public Action CloseRequested { get; set; }
    public SilverShadowRogerBeepForm(bool isEnabled,string selected,string output,int currentVolume,int gapMs,int tailMs,Action<bool,string,string,int,int,int> onSave,Func<bool> allowChanges=null)
    {
        save=onSave;canSaveNow=allowChanges;originalSelection=selected;Text="Silver Shadow • USB Roger Beep Library";Size=new Size(670,505);MinimumSize=new Size(580,465);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.Sizable;BackColor=Color.FromArgb(10,18,26);ForeColor=Color.FromArgb(220,235,239);Font=new Font("Segoe UI",9);AutoScaleMode=AutoScaleMode.Font;
        enabled.Text="USB AUTO ROGER • alleen bij loslaten van SS-PTT";enabled.ForeColor=Color.FromArgb(80,222,161);enabled.AutoSize=true;enabled.Location=new Point(20,17);enabled.Checked=isEnabled;Controls.Add(enabled);
        var help=MakeLabel("Fysieke tafelmicrofoon/PTT blijft volledig onder controle van de Icom.",20,46,610);help.ForeColor=Color.FromArgb(146,176,194);
        var library=MakeLabel("ROGERBEEPS • DOCUMENTEN / SILVER SHADOW / ROGERBEEPS",20,77,610);library.Font=new Font("Segoe UI Semibold",9,FontStyle.Bold);
        list.SetBounds(20,103,380,180);list.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;list.BackColor=Color.FromArgb(19,33,43);list.ForeColor=Color.White;list.BorderStyle=BorderStyle.FixedSingle;Controls.Add(list);
        importButton=MakeButton("+ IMPORTEER WAV",415,103,215);importButton.Click+=delegate{Import();};removeButton=MakeButton("VERWIJDER",415,145,215);removeButton.Click+=delegate{Remove();};var folder=MakeButton("MAP OPENEN",415,187,215);folder.Click+=delegate{System.Diagnostics.Process.Start("explorer.exe","\""+SilverShadowRogerBeepAudio.Folder+"\"");};var listen=MakeButton("▶ VOORBELUISTEREN",415,229,215);listen.Click+=delegate{Preview();};
        // FindStringExact returns -1 when the saved output is not among the current devices,
        // leaving TX unselected. Preview defaults to the first device that does not look like a
        // radio, or to none if every device does.
        MakeLabel("TX USB AUDIO UITGANG:",20,293,230);txOutput.DropDownStyle=ComboBoxStyle.DropDownList;txOutput.SetBounds(20,318,300,30);txOutput.Anchor=AnchorStyles.Top|AnchorStyles.Left;previewOutput.DropDownStyle=ComboBoxStyle.DropDownList;previewOutput.SetBounds(338,318,292,30);MakeLabel("VOORBELUISTEREN (PC):",338,293,292);foreach(string d in SilverShadowWavePlayer.GetOutputDeviceNames()){txOutput.Items.Add(d);previewOutput.Items.Add(d);}int i=txOutput.FindStringExact(output);txOutput.SelectedIndex=i;for(int j=0;j<previewOutput.Items.Count;j++)if(!SilverShadowRogerBeepAudio.LooksLikeRadio(previewOutput.Items[j].ToString())){previewOutput.SelectedIndex=j;break;}Controls.Add(txOutput);Controls.Add(previewOutput);
        // Tail has a minimum of 20 ms while volume and start allow 0.
        MakeLabel("VOLUME %",20,358,100);SetupNumber(volume,20,379,105,0,100,currentVolume);MakeLabel("START ms",146,358,105);SetupNumber(gap,146,379,105,0,500,gapMs);MakeLabel("UITLOOP ms",271,358,120);SetupNumber(tail,271,379,105,20,500,tailMs);
        applyButton=MakeButton("OPSLAAN",415,377,105);applyButton.Click+=delegate{Save();};var close=MakeButton("VOICE TAB",525,377,105);close.Click+=delegate{if(CloseRequested!=null)CloseRequested(); else Close();};
        status.SetBounds(20,418,610,33);status.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;status.ForeColor=Color.FromArgb(147,183,195);Controls.Add(status);
        // Stopping on close ensures the temporary preview file is removed.
        FormClosing+=delegate{StopPreview();};
        Directory.CreateDirectory(SilverShadowRogerBeepAudio.Folder);RefreshList(originalSelection);status.Text="WAV wordt bij import automatisch omgezet naar 48 kHz / 16-bit mono.";
    }
    Label MakeLabel(string value,int x,int y,int w){var l=new Label();l.Text=value;l.SetBounds(x,y,w,21);l.ForeColor=Color.FromArgb(185,215,223);Controls.Add(l);return l;}
    Button MakeButton(string value,int x,int y,int w){var b=new Button();b.Text=value;b.SetBounds(x,y,w,34);b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderColor=Color.FromArgb(51,108,119);b.BackColor=Color.FromArgb(16,40,51);b.ForeColor=Color.FromArgb(105,218,238);b.Anchor=AnchorStyles.Top|AnchorStyles.Right;Controls.Add(b);return b;}
    /// <summary>
    /// The value is clamped before assignment because NumericUpDown throws when Value falls outside
    /// Minimum..Maximum.
    /// </summary>
    void SetupNumber(NumericUpDown n,int x,int y,int w,int low,int high,int value){n.Minimum=low;n.Maximum=high;n.Value=Math.Max(low,Math.Min(high,value));n.SetBounds(x,y,w,30);n.BackColor=Color.FromArgb(19,33,43);n.ForeColor=Color.White;Controls.Add(n);}
    /// <summary>
    /// An empty string, not null, means nothing is selected.
    /// </summary>
    string SelectedFile { get { return list.SelectedItem==null?"":((RogerItem)list.SelectedItem).Path; } }
    /// <summary>
    /// Matches the wanted path case-insensitively; with no match the first item is selected, so the
    /// shown choice can differ from the saved one.
    /// </summary>
    void RefreshList(string select){list.Items.Clear();foreach(string f in SilverShadowRogerBeepAudio.Files()){int i=list.Items.Add(new RogerItem(f));if(string.Equals(f,select,StringComparison.OrdinalIgnoreCase))list.SelectedIndex=i;} if(list.SelectedIndex<0&&list.Items.Count>0)list.SelectedIndex=0;}
    /// <summary>
    /// Files are imported in order and the last one imported is selected. If one fails, earlier
    /// imports stay in the folder, the list still refreshes and the error is shown. Importing alone
    /// does not change saved settings.
    /// </summary>
    void Import(){using(var dialog=new OpenFileDialog()){dialog.Title="Eigen rogerpiep importeren";dialog.Filter="WAV audio (*.wav)|*.wav";dialog.Multiselect=true;if(dialog.ShowDialog(this)!=DialogResult.OK)return;string selected="";try{foreach(string f in dialog.FileNames)selected=SilverShadowRogerBeepAudio.Import(f);RefreshList(selected);status.Text="Bestand geïmporteerd. Klik OPSLAAN om deze te selecteren.";}catch(Exception e){RefreshList(selected);MessageBox.Show(this,e.Message,"Importeren",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}}
    /// <summary>
    /// Only files directly inside the library folder can be deleted, after confirmation; refreshing
    /// with an empty selection falls back to the first remaining item.
    /// </summary>
    void Remove(){string path=SelectedFile;if(!SilverShadowRogerBeepAudio.IsLibraryFile(path))return;if(MessageBox.Show(this,"Dit bestand uit de RogerBeeps-map verwijderen?","Bevestigen",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;try{StopPreview();File.Delete(path);RefreshList("");status.Text="Verwijderd. Kies eventueel een andere piep en sla op.";}catch(Exception e){MessageBox.Show(this,e.Message);}}
    /// <summary>
    /// Failures to delete the temporary file are ignored and the path is cleared anyway.
    /// </summary>
    void StopPreview(){if(preview!=null){preview.Dispose();preview=null;}if(previewTemp.Length>0){try{File.Delete(previewTemp);}catch{}previewTemp="";}}
    /// <summary>
    /// Refuses any target equal to the TX output name or one that looks like a radio. Each preview
    /// gets a fresh GUID-named temp file rendered at the current, unsaved volume, and any failure
    /// cleans up through StopPreview.
    /// </summary>
    void Preview(){if(string.IsNullOrEmpty(SelectedFile)||previewOutput.SelectedIndex<0){status.Text="Selecteer een piep én een PC-audiouitgang.";return;}string target=previewOutput.SelectedItem.ToString();if(string.Equals(target,txOutput.Text,StringComparison.OrdinalIgnoreCase)||SilverShadowRogerBeepAudio.LooksLikeRadio(target)){status.Text="Voorbeluisteren uitsluitend via een PC-luidspreker, niet via Icom USB.";return;}try{StopPreview();previewTemp=Path.Combine(Path.GetTempPath(),"ss_roger_preview_"+Guid.NewGuid().ToString("N")+".wav");SilverShadowRogerBeepAudio.Render(SelectedFile,previewTemp,(int)volume.Value);preview=new SilverShadowWavePlayer();preview.PlayStrict(previewTemp,target);status.Text="PC-preview gestart. Er wordt geen PTT ingedrukt.";}catch(Exception e){StopPreview();status.Text="Preview: "+e.Message;}}
    public void SetTxLocked(bool locked)
    {
        // Repeating the current state changes nothing, so the status text is only rewritten on a
        // real change.
        if(txLocked==locked)return;
        txLocked=locked;
        // The preview, folder and number controls stay usable while locked.
        enabled.Enabled=!locked;txOutput.Enabled=!locked;list.Enabled=!locked;
        if(importButton!=null)importButton.Enabled=!locked;
        if(removeButton!=null)removeButton.Enabled=!locked;
        if(applyButton!=null)applyButton.Enabled=!locked;
        if(locked)status.Text="TX / radio offline: instellingen vergrendeld; wacht op bevestigde RX.";
        else status.Text="Instellingen vrijgegeven: alleen RX; geen tweede PTT-aansturing.";
    }
    /// <summary>
    /// Checked in order: lock flag, allowChanges predicate, then, only when enabled, a library file
    /// that still exists and a chosen TX output. A disabled setting can be saved with an empty path
    /// or output.
    /// </summary>
    void Save(){if(txLocked||(canSaveNow!=null&&!canSaveNow())){status.Text="Wijzigen kan pas wanneer radio RX heeft bevestigd en SS-PTT los is.";return;}string path=SelectedFile,output=txOutput.SelectedIndex>=0?txOutput.SelectedItem.ToString():"";if(enabled.Checked&&(!SilverShadowRogerBeepAudio.IsLibraryFile(path)||!File.Exists(path)||string.IsNullOrEmpty(output))){status.Text="Kies eerst een WAV en een expliciete USB TX-audiouitgang.";return;}StopPreview();save(enabled.Checked,path,output,(int)volume.Value,(int)gap.Value,(int)tail.Value);status.Text=enabled.Checked?"USB Roger AAN. Alleen SS-PTT activeert de piep.":"USB Roger UIT. Icom/microfoon blijven ongewijzigd.";}
    /// <summary>
    /// Keeps the full path but shows only the file name without extension in the list.
    /// </summary>
    sealed class RogerItem{public readonly string Path;public RogerItem(string path){Path=path;}public override string ToString(){return System.IO.Path.GetFileNameWithoutExtension(Path);}}
}
