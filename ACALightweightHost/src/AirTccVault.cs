/*
 * Stores one five-character AIR TCC per allowed role in a JSON map under the user's local
 * application data. Each value is encrypted with Windows DPAPI for the current user plus fixed
 * entropy and kept as Base64. Every public method checks the role name first. Saving reads the
 * whole map, replaces one entry, writes the map back and reads it again to prove it decrypts.
 * Reads return null rather than throwing when an entry is missing, malformed or cannot be
 * decrypted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace ACALightweightHost;
internal static class AirTccVault
{
    private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("LANRERIA ACA AIR TCC profile storage v1");
    private static readonly HashSet<string> ValidProfiles=new(StringComparer.Ordinal)
    {"aats-developer","production-transmitter","production-issuer"};
    private static string FilePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANRERIA","ACA1094_1095","air_tcc_profiles.v1.json");
    private static void CheckProfile(string profile){if(!ValidProfiles.Contains(profile))throw new ArgumentException("Select an AIR testing or production role.");}
    private static Dictionary<string,string> ReadProtectedMap(){
        if(!File.Exists(FilePath))return new Dictionary<string,string>(StringComparer.Ordinal);
        return JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(FilePath))??new Dictionary<string,string>(StringComparer.Ordinal);
    }
    private static void WriteProtectedMap(Dictionary<string,string> map){
        string path=FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a side file and then moving it over the target keeps a half-written map from
        // replacing the old one; the finally removes the side file if the move never happened.
        string temp=path+".tmp";
        try{
            File.WriteAllText(temp,JsonSerializer.Serialize(map));
            File.Move(temp,path,overwrite:true);
        }finally{
            if(File.Exists(temp))File.Delete(temp);
        }
    }
    internal static void Save(string profile,string input){
        CheckProfile(profile);
        // Input ' ab12c ' becomes 'AB12C'; null becomes empty and then fails the length check.
        string tcc=(input??string.Empty).Trim().ToUpperInvariant();
        if(tcc.Length!=5||!tcc.All(c=>c is>='A'and<='Z' or>='0'and<='9'))throw new ArgumentException("AIR TCC must be exactly five letters or digits.");
        byte[] protectedData=ProtectedData.Protect(Encoding.UTF8.GetBytes(tcc),Entropy,DataProtectionScope.CurrentUser);
        var map=ReadProtectedMap();map[profile]=Convert.ToBase64String(protectedData);WriteProtectedMap(map);
        // Reading back through the same decrypt path confirms the entry can be decrypted by this
        // user after it is written.
        if(!string.Equals(ReadForNativeFiling(profile),tcc,StringComparison.Ordinal))throw new IOException("The AIR TCC could not be verified in Windows secure storage. Check the Windows user profile and folder permissions.");
    }
    internal static bool HasSavedProfile(string profile)=>ReadForNativeFiling(profile)!=null;
    internal static string? ReadForNativeFiling(string profile){
        CheckProfile(profile);
        if(!ReadProtectedMap().TryGetValue(profile,out string? encoded)||string.IsNullOrWhiteSpace(encoded))return null;
        try{
            byte[] protectedData=Convert.FromBase64String(encoded);
            byte[] plain=ProtectedData.Unprotect(protectedData,Entropy,DataProtectionScope.CurrentUser);
            string tcc=Encoding.UTF8.GetString(plain);CryptographicOperations.ZeroMemory(plain);
            // Decrypted bytes are wiped once turned into a string; a value that is not five ASCII
            // letters or digits is treated as absent.
            return tcc.Length==5&&tcc.All(c=>c is>='A'and<='Z' or>='0'and<='9')?tcc:null;
        }catch(Exception ex) when(ex is CryptographicException or FormatException){return null;}
    }
    internal static void Forget(string profile){
        CheckProfile(profile);
        var map=ReadProtectedMap();
        if(map.Remove(profile))WriteProtectedMap(map);
    }
}
