/*
 * Keeps one set of transmitter and contact defaults as a DPAPI-encrypted JSON file for the current
 * Windows user. Save copies only the known string fields from the request's transmitterProfile
 * object and adds a foreign flag. It writes to a uniquely named side file, moves that into place
 * and decrypts the result again to compare it with what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace ACALightweightHost;
internal static class AirTransmitterDefaults
{
    private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("LANRERIA ACA transmitter defaults v1");
    private static readonly string[] Keys={"businessNameLine1","businessNameLine2","ein","address","address2","city","state","zip","country","foreignProvince","foreignPostal","contactFirst","contactLast","phone","vendorFirst","vendorLast","vendorPhone"};
    private static string FilePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANRERIA","ACA1094_1095","air-transmitter-defaults.v1.dat");
    internal static JsonElement? Read()
    {
        if(!File.Exists(FilePath))return null;
        // A file that cannot be decrypted for this user throws here. The plaintext is wiped after
        // parsing, and the returned element is a clone so it outlives the disposed document.
        byte[] plain=ProtectedData.Unprotect(File.ReadAllBytes(FilePath),Entropy,DataProtectionScope.CurrentUser);
        try{using JsonDocument doc=JsonDocument.Parse(plain);return doc.RootElement.Clone();}finally{CryptographicOperations.ZeroMemory(plain);}
    }
    internal static void Save(JsonElement request)
    {
        JsonElement source=request.GetProperty("transmitterProfile");
        if(source.ValueKind!=JsonValueKind.Object)throw new ArgumentException("Invalid transmitter details.");
        var values=new Dictionary<string,string>(StringComparer.Ordinal);
        foreach(string key in Keys)
        {
            // Missing or non-string fields become empty strings, so the stored object always has
            // every key; any value over 100 characters rejects the whole save.
            string value=source.TryGetProperty(key,out JsonElement e)&&e.ValueKind==JsonValueKind.String?e.GetString()??"":"";
            if(value.Length>100)throw new ArgumentException("Transmitter field is too long.");
            values[key]=value;
        }
        values["businessName"]=values["businessNameLine1"];
        bool foreign=request.TryGetProperty("foreign",out JsonElement f)&&f.ValueKind==JsonValueKind.True;
        byte[] plain=JsonSerializer.SerializeToUtf8Bytes(new{transmitterProfile=values,foreign});
        string destination=FilePath,temp=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllBytes(temp,ProtectedData.Protect(plain,Entropy,DataProtectionScope.CurrentUser));
            File.Move(temp,destination,overwrite:true);
            JsonElement? saved=Read();
            // GetRawText returns the stored JSON exactly as written, so any textual difference
            // means the file did not round-trip.
            if(!saved.HasValue||saved.Value.GetRawText()!=Encoding.UTF8.GetString(plain))throw new IOException("Saved transmitter details could not be verified.");
        }finally{CryptographicOperations.ZeroMemory(plain);if(File.Exists(temp))File.Delete(temp);}
    }
    internal static void Forget(){if(File.Exists(FilePath))File.Delete(FilePath);}
}
