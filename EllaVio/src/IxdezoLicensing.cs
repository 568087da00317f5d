/*
 * Builds machine-bound license keys and checks them, and runs a three-day trial. MachineCode
 * hashes the registry MachineGuid together with a firmware UUID from FirmwareId into a normalized
 * PC code. IxdezoLicenseRequest formats and parses the request text a user copies, which may
 * include a discount code. Verify splits an "ORS1" token, checks its RSA SHA-256 signature against
 * IxdezoLicensePublicKey, and deserializes IxdezoLicenseData from JSON before checking fields,
 * machine and period. VerifyFile sends the trial path to IxdezoTrial, which keeps DPAPI-protected
 * state in a file and a registry copy under a named mutex.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;

public static class IxdezoLicenseRequest {
    public static string Discount(string value) {
        // Null becomes empty, which passes the pattern and returns "", the no-discount value that
        // Format tests; for example " ab-12 " yields "AB-12".
        string text=(value??"").Trim().ToUpperInvariant(); if(text.Length>32||!Regex.IsMatch(text,"^[A-Z0-9_-]*$")) throw new ArgumentException("El código de descuento admite hasta 32 letras, números, guiones o guiones bajos."); return text;
    }
    public static string Format(string machine,string discount) {
        // Without a discount the request is just the canonical PC code, which Parse reads back
        // through its fallback branch; otherwise it is the exact three-line form Parse's header
        // branch requires.
        string pc=IxdezoLicensing.NormalizeMachine(machine), code=Discount(discount); return code.Length==0?pc:"Solicitud de licencia Órbita Stream\nPC: "+pc+"\nDescuento: "+code;
    }
    public static void Parse(string text,out string machine,out string discount) {
        string trimmed=(text??"").Trim(); if(trimmed.Length>4096) throw new ArgumentException("La solicitud es demasiado larga.");
        if(trimmed.StartsWith("Solicitud de licencia Órbita Stream",StringComparison.Ordinal)) {
            // Carriage returns are removed so Windows line endings still split into exactly three
            // lines. The prefixes are then cut by fixed offsets: 4 for "PC: " and 11 for
            // "Descuento: ".
            string[] lines=trimmed.Replace("\r","").Split(new[]{'\n'}); if(lines.Length!=3||lines[0]!="Solicitud de licencia Órbita Stream"||!lines[1].StartsWith("PC: ",StringComparison.Ordinal)||!lines[2].StartsWith("Descuento: ",StringComparison.Ordinal)) throw new ArgumentException("La solicitud no es válida. Pedí que la vuelvan a copiar desde Órbita Stream.");
            machine=IxdezoLicensing.NormalizeMachine(lines[1].Substring(4)); discount=Discount(lines[2].Substring(11)); return;
        }
        // Any other text must be a bare PC code, and NormalizeMachine throws ArgumentException
        // when it is not.
        machine=IxdezoLicensing.NormalizeMachine(trimmed); discount="";
    }
}
public static class IxdezoLicensing {
    public const string Product="ellavio-desktop";
    public static string DefaultLicensePath(){ return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EllaVio","Licensing","license.ellavio-license"); }
    public static string NormalizeMachine(string code){
        // Whitespace and hyphens are stripped after uppercasing, so grouped and compact input both
        // work; the compact form must be "ORSPC1" plus 40 hex digits.
        string compact=Regex.Replace((code??"").ToUpperInvariant(),@"[\s-]",""); if(!Regex.IsMatch(compact,"^ORSPC1[0-9A-F]{40}$")) throw new ArgumentException("El código de PC no es válido. Copialo desde Órbita Stream.");
        // Rebuilds the canonical form from index 6 in eight groups of five, for example
        // "ORS-PC1-ABCDE-…". Comparing two normalized codes therefore compares only their digits.
        StringBuilder text=new StringBuilder("ORS-PC1"); for(int i=6;i<46;i+=5) text.Append('-').Append(compact.Substring(i,5)); return text.ToString();
    }
    public static string MachineCode(){
        // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
        // MachineGuid a 64-bit process would.
        string guidText; using(RegistryKey key=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)) using(RegistryKey crypto=key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) guidText=crypto==null?null:crypto.GetValue("MachineGuid") as string;
        Guid guid; if(!Guid.TryParse(guidText,out guid)) throw new InvalidOperationException("No se pudo identificar esta PC. No se inició el motor.");
        // Formatting the Guid as "D" makes brace or casing differences in the stored text
        // irrelevant; when FirmwareId returns "unavailable", the code depends on the GUID alone.
        string source="EllaVio-PC-v1|"+guid.ToString("D")+"|"+FirmwareId();
        byte[] hash; using(SHA256 sha=SHA256.Create()) hash=sha.ComputeHash(Encoding.UTF8.GetBytes(source));
        // The first 20 of the 32 hash bytes give exactly the 40 hex digits that NormalizeMachine
        // accepts.
        return NormalizeMachine("ORSPC1"+BitConverter.ToString(hash,0,20).Replace("-",""));
    }
    [DllImport("kernel32.dll",SetLastError=true)] static extern uint GetSystemFirmwareTable(uint provider,uint table,IntPtr buffer,uint size);
    static string FirmwareId(){
        IntPtr buffer=IntPtr.Zero;
        try{
            const uint rsmb=0x52534D42;
            // A first call with no buffer returns the required size; anything under the 8-byte
            // header or over 1 MiB is treated as unavailable.
            uint length=GetSystemFirmwareTable(rsmb,0,IntPtr.Zero,0); if(length<8||length>1048576) return "unavailable";
            buffer=Marshal.AllocHGlobal((int)length); if(GetSystemFirmwareTable(rsmb,0,buffer,length)!=length) return "unavailable";
            // Bytes 4..7 hold the table data length, and taking the minimum with the buffer size
            // keeps a bogus length from reading past raw.
            byte[] raw=new byte[length]; Marshal.Copy(buffer,raw,0,(int)length); int limit=Math.Min(raw.Length,8+BitConverter.ToInt32(raw,4));
            // Each structure has a type byte and a formatted-length byte, followed by strings that
            // end in a double zero; the loop's off+=2 steps over that terminator.
            for(int off=8;off+4<=limit;off+=2){
                int type=raw[off],fieldLength=raw[off+1]; if(fieldLength<4||off+fieldLength>limit) break;
                // A type 1 structure at least 24 bytes long holds 16 UUID bytes at offset 8;
                // all-zero or all-0xFF values are skipped and the scan goes on.
                if(type==1 && fieldLength>=24){ byte[] uuid=new byte[16]; Array.Copy(raw,off+8,uuid,0,16); bool zero=true,ones=true; foreach(byte b in uuid){zero&=b==0;ones&=b==255;} if(!zero&&!ones) return BitConverter.ToString(uuid).Replace("-",""); }
                // Type 127 ends the scan; the while loop then advances to the first pair of zero
                // bytes after the formatted area.
                if(type==127) break; off+=fieldLength; while(off+1<limit && (raw[off]!=0 || raw[off+1]!=0)) off++;
            }
        } catch(ExternalException) { } finally { if(buffer!=IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
        // Every failure, including ExternalException from interop, ends with the same constant.
        return "unavailable";
    }
    public static byte[] Payload(IxdezoLicenseData license){
        // The signature covers exactly these JSON bytes, and Verify reads them back with the same
        // serializer.
        using(MemoryStream stream=new MemoryStream()){ new DataContractJsonSerializer(typeof(IxdezoLicenseData)).WriteObject(stream,license); return stream.ToArray(); }
    }
    public static string Encode(byte[] bytes){ return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_'); }
    /// <summary>
    /// Reverses Encode. A length of 1 mod 4 cannot come from base64 and is rejected; otherwise
    /// padding is restored, so a length of 6 gets two '=' signs.
    /// </summary>
    public static byte[] Decode(string text){ string padded=text.Replace('-','+').Replace('_','/'); if(padded.Length%4==1) throw new FormatException(); return Convert.FromBase64String(padded.PadRight(padded.Length+(4-padded.Length%4)%4,'=')); }
    public static bool Verify(string token,string machine,out IxdezoLicenseData license,out string error){
        // This generic error is preset for every early false return; only machine and period
        // failures replace it.
        license=null; error="La clave no es válida o está dañada.";
        try{
            // Whitespace anywhere is dropped so line-wrapped keys still parse into
            // "ORS1.payload.signature".
            if(string.IsNullOrWhiteSpace(token)||token.Length>16384) return false; string[] parts=Regex.Replace(token,@"\s","").Split('.'); if(parts.Length!=3||parts[0]!="ORS1") return false;
            byte[] payload=Decode(parts[1]), signature=Decode(parts[2]); if(payload.Length>8192||signature.Length!=384) return false;
                // The signature is checked over the raw payload bytes before any deserialization.
                // PersistKeyInCsp=false keeps the imported key out of the key container store.
                using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){ rsa.PersistKeyInCsp=false; rsa.ImportParameters(new RSAParameters{ Modulus=Convert.FromBase64String(IxdezoLicensePublicKey.Modulus), Exponent=Convert.FromBase64String(IxdezoLicensePublicKey.Exponent) }); if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature)) return false; }
            using(MemoryStream stream=new MemoryStream(payload)){ license=(IxdezoLicenseData)new DataContractJsonSerializer(typeof(IxdezoLicenseData)).ReadObject(stream); }
            // License is nulled on every rejection, so callers never get an object from a failed
            // check.
            if(license==null || (license.Version!=1 && license.Version!=2) || license.Product!=Product || !Guid.TryParseExact(license.Id,"N",out _) || license.Issued<=0 || license.Customer==null || license.Customer.Length>120){ license=null; return false; }
            // Both sides are normalized; a malformed Machine in the payload throws
            // ArgumentException, which the catch turns into false.
            if(NormalizeMachine(license.Machine)!=NormalizeMachine(machine)){ error="Esta clave pertenece a otra PC. Solicitá una clave para el código de este equipo."; license=null; return false; }
            if(!ValidatePeriod(license,UnixNow(),out error)){ license=null; return false; }
            error=""; return true;
        } catch(Exception ex) when(ex is System.Security.Cryptography.CryptographicException||ex is FormatException||ex is ArgumentException||ex is SerializationException||ex is System.Xml.XmlException){ license=null; return false; }
    }
    public static long UnixNow(){ return (long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds; }
    /// <summary>
    /// Allows 300 seconds of clock skew. Version 1 is perpetual and requires Expires of 0; version
    /// 2 requires Expires after Issued and under the upper bound.
    /// </summary>
    public static bool ValidatePeriod(IxdezoLicenseData data,long now,out string error){
        error="La duración de la licencia no es válida."; if(data==null) return false;
        if(data.Issued>now+300){ error="La fecha de Windows es anterior a la emisión de la licencia."; return false; }
        if(data.Version==1){ if(data.Expires!=0) return false; error=""; return true; }
        if(data.Version!=2 || data.Expires<=data.Issued || data.Expires>253402300799) return false;
        if(data.Issued>now+300){ error="La fecha de esta PC es anterior a la emisión de la licencia. Revisá el reloj de Windows."; return false; }
        // Expiry is inclusive: now equal to Expires counts as expired.
        if(now>=data.Expires){ error="La licencia venció. Solicitá una nueva licencia para continuar. Tus datos se conservan."; return false; }
        error=""; return true;
    }
    /// <summary>
    /// Expires if either the wall clock or started plus elapsed reaches Expires. For example, with
    /// Expires=1000, started=900 and elapsed=150, 1050≥1000 fails even if UnixNow reports 950.
    /// Negative elapsed is clamped to 0.
    /// </summary>
    public static bool StillValid(IxdezoLicenseData data,long started,double elapsedSeconds,out string error){
        if(!ValidatePeriod(data,UnixNow(),out error)) return false;
        if(data.Expires>0 && started+Math.Max(0,elapsedSeconds)>=data.Expires){ error="La licencia venció. Solicitá una nueva licencia para continuar. Tus datos se conservan."; return false; }
        return true;
    }
    public static bool VerifyFile(string path,string machine,out IxdezoLicenseData license,out string error){
        license=null; error="Esta PC todavía no está activada.";
        // Full paths are compared case-insensitively; the trial file goes to IxdezoTrial.Open with
        // create=false, which never starts a new trial.
        if(string.Equals(Path.GetFullPath(path),Path.GetFullPath(IxdezoTrial.PathName),StringComparison.OrdinalIgnoreCase)) return IxdezoTrial.Open(machine,false,out license,out error);
        // The size cap is checked before reading, and I/O or access failures become a read error
        // instead of Verify's message.
        try{ if(!File.Exists(path)) return false; if(new FileInfo(path).Length>16384){ error="El archivo de licencia no es válido."; return false; } return Verify(File.ReadAllText(path),machine,out license,out error); } catch(IOException){ error="No se pudo leer el archivo de licencia."; return false; } catch(UnauthorizedAccessException){ error="No se pudo leer el archivo de licencia."; return false; }
    }
}

public static class IxdezoTrial {
    const string RegistryPath=@"Software\EllaVio\Trial";
    public static string PathName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EllaVio","Licensing","trial.dat"); } }
    /// <summary>
    /// Matches the DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct Blob { public int Length; public IntPtr Data; }
    [DllImport("crypt32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool CryptProtectData(ref Blob input,string description,IntPtr entropy,IntPtr reserved,IntPtr prompt,uint flags,out Blob output);
    [DllImport("crypt32.dll",SetLastError=true)] static extern bool CryptUnprotectData(ref Blob input,IntPtr description,IntPtr entropy,IntPtr reserved,IntPtr prompt,uint flags,out Blob output);
    [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr pointer);
    /// <summary>
    /// Encrypts or decrypts with DPAPI and throws CryptographicException on failure, which OpenAt
    /// catches. Input memory is freed with FreeHGlobal, and output allocated by the API is freed
    /// with LocalFree.
    /// </summary>
    static byte[] Protect(byte[] bytes,bool encrypt){
        Blob input=new Blob(),output=new Blob(); input.Length=bytes.Length; input.Data=Marshal.AllocHGlobal(bytes.Length);
        try{ Marshal.Copy(bytes,0,input.Data,bytes.Length); if(!(encrypt?CryptProtectData(ref input,"EllaVio trial",IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,0x1,out output):CryptUnprotectData(ref input,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,0x1,out output))) throw new CryptographicException(); byte[] result=new byte[output.Length]; Marshal.Copy(output.Data,result,0,result.Length); return result; }
        finally { Marshal.FreeHGlobal(input.Data); if(output.Data!=IntPtr.Zero) LocalFree(output.Data); }
    }
    /// <summary>
    /// CreateSubKey opens or creates the key, so a key is always returned for reading and writing.
    /// </summary>
    static RegistryKey OpenRegistry(){ return Registry.CurrentUser.CreateSubKey(RegistryPath); }
    static string ReadReplica(RegistryKey key){ return key.GetValue("State") as string; }
    static void WriteReplica(RegistryKey key,string value){ key.SetValue("State",value,RegistryValueKind.String); }
    public static bool Open(string machine,bool create,out IxdezoLicenseData license,out string error){ return OpenAt(machine,create,IxdezoLicensing.UnixNow(),out license,out error); }
    /// <summary>
    /// State is "machine|started|last", DPAPI-protected and base64-encoded, and is stored in both a
    /// file and the registry. Copies merge as earliest start and latest last-seen; a corrupt copy
    /// or one for another machine fails the whole trial, and a new trial starts only when both
    /// copies are absent.
    /// </summary>
    internal static bool OpenAt(string machine,bool create,long now,out IxdezoLicenseData license,out string error){
        license=null; error="La prueba de 3 días terminó. Activá una licencia para continuar. Tus datos se conservan.";
        using(Mutex mutex=new Mutex(false,@"Local\EllaVioTrialState")) {
            bool locked=false;
            try {
                // An abandoned mutex is still owned by this thread, so it counts as locked.
                try{ locked=mutex.WaitOne(5000); } catch(AbandonedMutexException){ locked=true; }
                // A 5-second timeout becomes an IOException and surfaces as the generic failure
                // error.
                if(!locked) throw new IOException();
                long started=0,last=0; bool found=false;
                using(RegistryKey key=OpenRegistry()) {
                    string file=File.Exists(PathName)?File.ReadAllText(PathName):null,refValue=ReadReplica(key);
                    foreach(string raw in new[]{file,refValue}) {
                        if(raw==null) continue; found=true;
                        string[] values=System.Text.Encoding.UTF8.GetString(Protect(Convert.FromBase64String(raw),false)).Split('|');
                        long s,l; if(values.Length!=3||values[0]!=machine||!long.TryParse(values[1],out s)||!long.TryParse(values[2],out l)||s<=0||l<s) throw new CryptographicException();
                        started=started==0?s:Math.Min(started,s); last=Math.Max(last,l);
                    }
                    // With no state, create=false returns the preset "trial ended" message, while
                    // create=true starts the trial now.
                    if(!found) { if(!create) return false; started=now;last=now; }
                    // A clock more than 300 seconds behind the last seen time fails without
                    // rewriting state.
                    if(now+300<last) {
                        error="Revisá la fecha de Windows para continuar con la prueba."; return false;
                    }
                    last=Math.Max(now,last);
                    string value=Convert.ToBase64String(Protect(System.Text.Encoding.UTF8.GetBytes(machine+"|"+started+"|"+last),true));
                    Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                    // Writes a temporary file, then replaces or moves it, so the file is swapped
                    // whole; the registry copy is written afterwards.
                    string temporary=PathName+".tmp"; File.WriteAllText(temporary,value);
                    if(File.Exists(PathName)) File.Replace(temporary,PathName,null); else File.Move(temporary,PathName);
                    WriteReplica(key,value);
                }
                // 259200 seconds is the three days the message names, counted from the earliest
                // start, so ValidatePeriod applies its version 2 rules.
                license=new IxdezoLicenseData{Version=2,Product=IxdezoLicensing.Product,Id="trial",Machine=machine,Customer="Prueba gratuita",Issued=started,Expires=started+259200};
                return IxdezoLicensing.ValidatePeriod(license,now,out error);
            } catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException||ex is CryptographicException||ex is FormatException||ex is System.Security.SecurityException) { error="No se pudo validar la prueba en esta PC. Activá una licencia para continuar."; license=null; return false; }
            finally { if(locked) mutex.ReleaseMutex(); }
        }
    }
}
public static class IxdezoLicensePublicKey {
    /// <summary>
    /// Base64 text that Verify decodes into RSAParameters.Modulus.
    /// </summary>
    public const string Modulus="t98iS54JXFZ/i8oH0rC2aDTkaw+rOsvRV1wbcyjzEefNzbbwNDHtTwajdj1zd083F6uFHGD8V/ntyQYTjU4dgDXs+QHNiAR8gKPj//2rITRAHt2r4Oe+nMWHJ4duORRAPfmFfGQtGrOtx2TaHYXcI/gPPEfSL+MHeLCUo2QSUZ9a77Q8KzN3R7FwP5Hwp8yNdUjWJ/w2LgTpO6zq5AUvGu31i7cY4LgYpLKM6eJeCCrGwzMk1CU12bDDoNMjakD8gq8TahOXP0S9ifCitPdoTdPHmlDo3BQnMbKd3gx2RI0dxTuv2B4BXtMZ+oT0/qj79W0gW63v1ZyY3niczklAK+LFqxy6eAds1G8YyhDa+k9Vp1LKixJt2ndc92E2DKvnyFzW3CTOLW2foxJfJOsOccxLHqh0RbiMoXT90H+4NTbPTjxhY/D1B9NB5myLT0LXIBrZ+TdNiNXEmt/H64UjGsGwecE7sjdeEYSi9TNAwr7U/q4PPA+rL7wN1C20jYtF";
    public const string Exponent="AQAB";
}
/// <summary>
/// JSON contract shared by Payload, Verify and the trial. Issued and Expires are Unix seconds, and
/// Expires is 0 for version 1.
/// </summary>
[DataContract] public sealed class IxdezoLicenseData {
    [DataMember] public int Version { get; set; } [DataMember] public string Product { get; set; } [DataMember] public string Id { get; set; } [DataMember] public string Machine { get; set; }
    [DataMember] public string Customer { get; set; } [DataMember] public long Issued { get; set; } [DataMember] public long Expires { get; set; }
}
