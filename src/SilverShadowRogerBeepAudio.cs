/*
 * Keeps a folder of roger-beep WAV files and converts any accepted WAV into one fixed output
 * format. Import cleans the source name, picks a file name not yet used in the folder and renders
 * the source at full volume. Render reads the RIFF chunks and checks format, length and duration.
 * It then mixes to mono, resamples linearly to 48 kHz, applies fades and volume, and writes 16-bit
 * mono PCM. IsLibraryFile and LooksLikeRadio are pure name checks for callers.
 */
using System;
using System.IO;

public static class SilverShadowRogerBeepAudio
{
    /// <summary>
    /// Worked out on every access; when the Personal folder path is blank it falls back to local
    /// application data.
    /// </summary>
    public static string Folder { get { string root=Environment.GetFolderPath(Environment.SpecialFolder.Personal); if(string.IsNullOrWhiteSpace(root))root=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); return Path.Combine(root,"Silver Shadow","RogerBeeps"); } }
    /// <summary>
    /// Creating the folder first means GetFiles finds an existing directory even on first use;
    /// results are sorted case-insensitively by current culture.
    /// </summary>
    public static string[] Files() { Directory.CreateDirectory(Folder); var f = Directory.GetFiles(Folder,"*.wav",SearchOption.TopDirectoryOnly); Array.Sort(f,StringComparer.CurrentCultureIgnoreCase); return f; }
    public static string Import(string source)
    {
        Directory.CreateDirectory(Folder);
        string n = Path.GetFileNameWithoutExtension(source); foreach(char ch in Path.GetInvalidFileNameChars()) n=n.Replace(ch,'_'); if(string.IsNullOrWhiteSpace(n))n="Roger";
        // Name collisions get a counter: if Beep.wav exists the target becomes Beep_2.wav, then
        // Beep_3.wav, and so on.
        string t = Path.Combine(Folder,n+".wav"); int i=2; while(File.Exists(t))t=Path.Combine(Folder,n+"_"+(i++)+".wav");
        Render(source,t,100); return t;
    }
    /// <summary>
    /// True only for a .wav path whose normalised parent directory equals the library folder,
    /// compared case-insensitively; files in subfolders do not count, and any path exception yields
    /// false.
    /// </summary>
    public static bool IsLibraryFile(string path) { if(string.IsNullOrWhiteSpace(path))return false; try{ var full=Path.GetFullPath(path); var dir=Path.GetDirectoryName(full).TrimEnd(Path.DirectorySeparatorChar); return string.Equals(dir,Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)&&string.Equals(Path.GetExtension(path),".wav",StringComparison.OrdinalIgnoreCase);}catch{return false;} }
    /// <summary>
    /// Substring test on the upper-cased device name; "USB AUDIO" alone already matches every name
    /// containing "USB AUDIO CODEC".
    /// </summary>
    public static bool LooksLikeRadio(string name) { if(string.IsNullOrWhiteSpace(name))return false; string u=name.ToUpperInvariant(); return u.Contains("ICOM")||u.Contains("IC-7300")||u.Contains("IC-7610")||u.Contains("USB AUDIO CODEC")||u.Contains("USB AUDIO"); }

    public static void Render(string source,string destination,int volume)
    {
        // Size is capped at 8 MB before anything is read.
        if(!File.Exists(source)||new FileInfo(source).Length>8*1024*1024L) throw new InvalidDataException("WAV ontbreekt of is groter dan 8 MB.");
        int channels=0,sampleRate=0,blockAlign=0,bits=0,format=0; byte[] data=null;
        using(var input=File.OpenRead(source))
        using(var br=new BinaryReader(input))
        {
            if(new string(br.ReadChars(4))!="RIFF")throw new InvalidDataException("Alleen RIFF-WAV wordt ondersteund."); br.ReadUInt32(); if(new string(br.ReadChars(4))!="WAVE")throw new InvalidDataException("Dit is geen WAV-bestand.");
            // A chunk header needs 8 bytes (4-byte id, 4-byte size), so the loop stops once fewer
            // remain.
            while(input.Position+8<=input.Length)
            {
                string id=new string(br.ReadChars(4)); uint sz=br.ReadUInt32(); long next=input.Position+sz; if(next>input.Length)throw new InvalidDataException("Onvolledig WAV-bestand.");
                // For WAVE_FORMAT_EXTENSIBLE (0xFFFE) the real format tag is the first 16 bits of
                // the SubFormat GUID, after cbSize, valid bits and channel mask.
                if(id=="fmt " && sz>=16){ format=br.ReadUInt16(); channels=br.ReadUInt16(); sampleRate=(int)br.ReadUInt32(); br.ReadUInt32(); blockAlign=br.ReadUInt16(); bits=br.ReadUInt16(); if(format==0xFFFE && sz>=40){br.ReadUInt16();br.ReadUInt16();br.ReadUInt32(); format=br.ReadUInt16();}}
                if(id=="data")data=br.ReadBytes((int)sz);
                // RIFF chunks are padded to an even length, so an odd size skips one extra byte.
                input.Position=next+(sz%2);
            }
        }
        if(!((format==1&&(bits==8||bits==16||bits==24||bits==32))||(format==3&&bits==32))||channels<1||channels>2||sampleRate<8000||sampleRate>96000||data==null||data.Length==0)throw new InvalidDataException("Ondersteund: PCM WAV 8/16/24/32-bit of float32, mono/stereo, 8-96 kHz.");
        // Example: 96,000 data bytes of 16-bit stereo (blockAlign 4) at 48 kHz give 24,000 frames,
        // which is 0.5 s.
        int bytesPer=bits/8; if(blockAlign<bytesPer*channels)throw new InvalidDataException("Ongeldige WAV-blokgrootte."); int frames=data.Length/blockAlign; double seconds=(double)frames/sampleRate;
        if(seconds<0.03||seconds>6)throw new InvalidDataException("Rogerpiep moet tussen 0,03 en 6 seconden duren.");
        double[] mono=new double[frames];
        // Each sample is scaled to roughly -1..1: 8-bit is unsigned around 128, 24-bit is
        // sign-extended by hand. NaN or infinity becomes 0, values are clamped, and the channels
        // are averaged.
        for(int f=0;f<frames;f++){ double sum=0; for(int c=0;c<channels;c++){ int o=f*blockAlign+c*bytesPer; double v; if(format==3)v=BitConverter.ToSingle(data,o); else if(bits==8)v=(data[o]-128)/128.0; else if(bits==16)v=BitConverter.ToInt16(data,o)/32768.0; else if(bits==24){int x=data[o]|(data[o+1]<<8)|(data[o+2]<<16); if((x&0x800000)!=0)x|=unchecked((int)0xFF000000); v=x/8388608.0;} else v=BitConverter.ToInt32(data,o)/2147483648.0; if(double.IsNaN(v)||double.IsInfinity(v))v=0;sum+=Math.Max(-1,Math.Min(1,v)); } mono[f]=sum/channels; }
        // Example: 0.5 s becomes 24,000 output frames at 48 kHz. Volume is clamped to 0..100
        // percent.
        int outFrames=(int)Math.Round(seconds*48000),limit=Math.Max(0,Math.Min(100,volume));
        using(var output=File.Create(destination))
        using(var bw=new BinaryWriter(output))
        {
            // The RIFF size field is 36 header bytes plus the data, which is 2 bytes per mono
            // 16-bit frame.
            int outData=outFrames*2, outBytes=36+outData;
            bw.Write(new[]{'R','I','F','F'});bw.Write(outBytes);bw.Write(new[]{'W','A','V','E'});
            // PCM, mono, 48000 Hz, byte rate 96000 (48000 × 2), block align 2, 16 bits.
            bw.Write(new[]{'f','m','t',' '});bw.Write(16);bw.Write((short)1);bw.Write((short)1);bw.Write(48000);bw.Write(96000);bw.Write((short)2);bw.Write((short)16);
            bw.Write(new[]{'d','a','t','a'});bw.Write(outData);
            // Linear interpolation between source frames; at a 44.1 kHz source each output step
            // advances 0.91875 frames. The gain ramps up over the first 144 samples (3 ms) and
            // down over the last 576 (12 ms). Output is limited to ±0.94 of full scale.
            for(int i=0;i<outFrames;i++){double pos=i*(sampleRate/48000.0);int a=Math.Min(frames-1,(int)pos),b=Math.Min(frames-1,a+1);double v=mono[a]+(mono[b]-mono[a])*(pos-a);double f=Math.Min(1,Math.Min(i/144.0,(outFrames-1-i)/576.0));v*=Math.Max(0,f)*limit/100.0;bw.Write((short)Math.Round(Math.Max(-.94,Math.Min(.94,v))*32767));}
        }
    }
}
