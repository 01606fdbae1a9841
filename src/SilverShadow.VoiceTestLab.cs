/*
 * Converts a 16-bit PCM WAV recording into a processed mono 16-bit WAV. The input chunks are
 * parsed and the channels are averaged to mono. An optional pitch and formant transform runs next.
 * Each sample then passes through a three-band tone control, a high-pass filter, an optional ring
 * modulator, and a gate and compressor driven by two envelope followers. Echo and two feedback
 * comb reverbs follow, then the configured rack stage, then a tanh soft clipper. When echo or
 * reverb is active, silent input is appended so their decay is written out.
 */
using System;
using System.IO;

public sealed class VoiceStudioFxSettings {
    public int InputDb;
    public int BassDb;
    public int TrebleDb;
    public int Compression;
    public int Gate;
    public int Pitch;
    public int Echo;
    public int DelayMs;
    public int Reverb;
    public int VoiceType;
    public int FormantSemitones;
    public bool Ssb;
    public bool Robot;
    public SilverShadowRackSettings Rack;
}

public static class VoiceStudioFx {
    static double Clamp(double x, double lo, double hi){ return Math.Min(hi, Math.Max(lo, x)); }
    /// <summary>
    /// Converts decibels to linear gain, so 6 gives about 1.995 and -20 gives 0.1.
    /// </summary>
    static double Db(int db){ return Math.Pow(10.0, db / 20.0); }

    public static void ProcessWav(string source, string destination, VoiceStudioFxSettings s){
        int rate=0, channels=0, bits=0; byte[] pcm=null;
        using(FileStream f=File.OpenRead(source)) using(BinaryReader r=new BinaryReader(f)){
            if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(4))!="RIFF") throw new InvalidDataException("Geen RIFF WAV.");
            r.ReadUInt32(); if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(4))!="WAVE") throw new InvalidDataException("Geen WAVE-opname.");
            // Each RIFF chunk has a 4-byte id and a 4-byte length; the loop stops after reading
            // the data chunk.
            while(f.Position+8<=f.Length){
                string id=System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)); uint len=r.ReadUInt32(); long next=f.Position+len;
                if(next>f.Length) throw new InvalidDataException("Beschadigde WAV-data.");
                if(id=="fmt "){
                    if(len<16) throw new InvalidDataException("Ongeldige WAV-formatsectie.");
                    ushort format=r.ReadUInt16();
                    channels=r.ReadUInt16(); rate=(int)r.ReadUInt32(); r.ReadUInt32(); r.ReadUInt16(); bits=r.ReadUInt16();
                    if(format!=1||bits!=16||channels<1||channels>2||rate<8000||rate>192000) throw new InvalidDataException("Alleen PCM 16-bit mono/stereo wordt ondersteund.");
                } else if(id=="data"){
                    if(rate==0||channels==0) throw new InvalidDataException("WAV fmt chunk ontbreekt.");
                    if(len>24000000) throw new InvalidDataException("Voor deze test maximaal ca. 12 seconden opnemen.");
                    pcm=r.ReadBytes((int)len); break;
                }
                // Chunks with an odd length are followed by one pad byte, which is skipped here.
                f.Position=Math.Min(f.Length,next+((len%2)==1?1:0));
            }
        }
        if(pcm==null||pcm.Length<channels*2*100) throw new InvalidDataException("Lege of onvolledige opname.");
        // For example, DelayMs 250 at 44100 Hz gives 11025 samples; the minimum of 1 keeps the
        // delay buffer non-empty.
        int frames=pcm.Length/(channels*2), delay=Math.Max(1,(int)(s.DelayMs/1000.0*rate));
        // Comb lengths are 43 ms and 61 ms, so 1896 and 2690 samples at 44100 Hz.
        int a=Math.Max(1,(int)(0.043*rate)), b=Math.Max(1,(int)(0.061*rate));
        string output=destination;
        Directory.CreateDirectory(Path.GetDirectoryName(output));
        double[] mono=new double[frames], proc=new double[frames];
        // Rebuilds each little-endian sample, scales it to [-1, 1) and averages the channels.
        for(int i=0;i<frames;i++){ double sum=0; for(int c=0;c<channels;c++){ int p=(i*channels+c)*2; short v=(short)(pcm[p]|(pcm[p+1]<<8)); sum+=v/32768.0; } mono[i]=sum/channels; }
        if(s.Pitch==0 && s.FormantSemitones==0){ Array.Copy(mono,proc,frames); }
        else {
            SilverShadowVoiceTransform vt=new SilverShadowVoiceTransform(rate); vt.Configure(s.Pitch,s.FormantSemitones,s.VoiceType);
            for(int i=0;i<frames;i++) proc[i]=vt.Process(mono[i]);
        }
        double[] line=new double[delay], sa=new double[a], sb=new double[b];
        int d=0, ia=0, ib=0; double ea=0,eb=0,lo=0,nl=0,fEnv=0,fFast=0;
        // One-pole smoothing coefficients with corner frequencies at 230 Hz and at 3500 Hz, or
        // 2350 Hz with Ssb.
        double fastLow=1-Math.Exp(-2*Math.PI*230/rate), fastHigh=1-Math.Exp(-2*Math.PI*(s.Ssb?2350:3500)/rate);
        double highPass=Math.Exp(-2*Math.PI*(s.Ssb?130:85)/rate);
        double inp=Db(s.InputDb), bass=Db(s.BassDb), treble=Db(s.TrebleDb);
        double compressionAmount=Clamp(s.Compression,0,100)/100.0;
        // Compression 0 gives a -12 dB threshold at ratio 1, which yields a gain of exactly 1; 100
        // gives -30 dB at ratio 5.
        double threshold=Math.Pow(10.0,(-12-compressionAmount*18)/20.0), ratio=1+compressionAmount*4;
        // Gate 0 sets the threshold at -68 dB and Gate 100 sets it at -28 dB.
        double gate=Math.Pow(10.0,(-68+0.4*Clamp(s.Gate,0,100))/20.0);
        double echoMix=Clamp(s.Echo,0,60)/100.0, revMix=Clamp(s.Reverb,0,50)/100.0;
        // The tail is capped at two seconds: delay 11025 and b 2690 give 35765 samples at 44100
        // Hz.
        int tail=echoMix>0||revMix>0 ? Math.Min(rate*2,delay*3+b) : 0, total=frames+tail;
        SilverShadowFxRackDsp rack=new SilverShadowFxRackDsp(rate); rack.Configure(s.Rack);
        using(FileStream o=File.Create(output)) using(BinaryWriter w=new BinaryWriter(o)){
            int dataLen=checked(total*2);
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36+dataLen); w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            // The output is mono, so the byte rate is rate*2 and the block align is 2.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate*2); w.Write((short)2); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(dataLen);
            for(int i=0;i<total;i++){
                double x=(i<frames?proc[i]:0)*inp;
                fEnv+=fastLow*(x-fEnv); fFast+=fastHigh*(x-fFast);
                // The bands are low = fEnv, mid = fFast - fEnv and high = x - fFast; at 0 dB they
                // sum back to x.
                double y=bass*fEnv + (fFast-fEnv) + treble*(x-fFast);
                // One-pole high-pass: output = a * (previous output + x - previous x).
                double hp=highPass*(nl+y-lo); lo=y; nl=hp;
                if(s.Robot) hp*=Math.Sin(2*Math.PI*75*i/rate);
                // ea follows the signal quickly for the compressor, while eb follows it slowly for
                // the gate.
                double absHp=Math.Abs(hp); ea+=(absHp>ea?0.045:0.0015)*(absHp-ea); eb+=(absHp>eb?0.004:0.0004)*(absHp-eb);
                // The floor of 0.035 means a closed gate attenuates by about 29 dB instead of
                // muting.
                double gateGain=s.Gate<=0?1:Clamp(eb/Math.Max(0.00000001,gate),0.035,1);
                // For example, at ratio 5 with ea twice the threshold, the gain is 0.5^0.8, about
                // 0.574.
                double limitGain=ea<=threshold?1:Math.Pow(threshold/Math.Max(threshold,ea),1-1/ratio);
                double dry=hp*gateGain*limitGain;
                // The buffer is read before it is written, so the echo lags the input by exactly
                // line.Length samples and is fed back at 0.28.
                double echo=line[d]; line[d]=dry+echo*0.28; d++; if(d==line.Length) d=0;
                double rev=sa[ia]; sa[ia]=dry+rev*0.51; ia++; if(ia==sa.Length) ia=0;
                double extra=sb[ib]; sb[ib]=dry+extra*0.43; ib++; if(ib==sb.Length) ib=0;
                double wet=dry*(1-echoMix*0.28-revMix*0.12)+echo*echoMix+0.5*(rev+extra)*revMix;
                wet=rack.Process(wet);
                // Dividing by tanh(1.15) maps an input of 1 to 0.94.
                wet=0.94*Math.Tanh(wet*1.15)/Math.Tanh(1.15);
                short outv=(short)Math.Round(Clamp(wet,-0.9999,0.9999)*32767);
                w.Write(outv);
            }
        }
    }
}
