/*
 * Supplies the license that VportCtrl validates. At design time it reads a key from a LUCA.LIC
 * file and saves it into the license context; at run time it reads the saved key back. It always
 * returns a LucaLicense, whose key is empty when nothing was found.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.ComponentModel.Design;
using Microsoft.Win32;

namespace LUCA
{
	/// <summary>
	/// Holds the key string; after Dispose, LicenseKey returns null.
	/// </summary>
	internal class LucaLicense:License
	{
		private string license="";
		
		internal LucaLicense(string lic)
		{	
			license = lic;
		}

		public override string LicenseKey
		{
			get{return license;}
		}

		public override void Dispose()
		{
			license = "";
			license = null;				
		}
	}
	
	public class LucaLicenseProvider:LicenseProvider
	{
		
		public LucaLicenseProvider()
		{

		}

		public override License GetLicense(LicenseContext context, Type type, Object instance,bool allowExceptions)
		{

			string result="";
			
			if(context.UsageMode == LicenseUsageMode.Designtime) 
			{

				//fetch the location of the necessary files from the registry
				string keyLocation=null;
				RegistryKey registry=Registry.LocalMachine;
				registry = registry.OpenSubKey(@"Software\Ixronex\Luca", false);
				if(registry != null) 
				{
					object licFile = registry.GetValue("LicFile");
					if(licFile != null)
						keyLocation = licFile.ToString();
				}
 
				// The LicFile registry value is used first. If it is missing, the designer's type
				// resolution service is asked for the path of the assembly that defines the type,
				// and as a last resort the module's own file path is used.
				if(keyLocation == null && context != null) 
				{
					ITypeResolutionService resolver=(ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
					if(resolver != null) 						
					{
						keyLocation = resolver.GetPathOfAssembly(type.Assembly.GetName());
					}
				}
   
				if(keyLocation == null) 
				{
					keyLocation = type.Module.FullyQualifiedName;
				}
   
				// Only the directory is kept, so dir\x.dll gives dir\LUCA.LIC.
				keyLocation = Path.GetDirectoryName(keyLocation);
				string generatedKeyFile = keyLocation+"\\LUCA.LIC";
   
				if(File.Exists(generatedKeyFile)) 
				{
					FileStream licStream=new FileStream(generatedKeyFile, FileMode.Open, FileAccess.Read, FileShare.Read);
					StreamReader tempReader = new StreamReader(generatedKeyFile);
					string tmpS = tempReader.ReadLine();
					tempReader.Close();

					// The key is the text between the first and second space on the first line,
					// prefixed with '#': "A B C" yields "#B". Without a second space the result
					// stays empty.
					int startBlock = tmpS.IndexOf(' ',0,tmpS.Length);
					if(startBlock != -1) 
					{
						startBlock++;
						int endBlock = tmpS.IndexOf(' ',startBlock);
						if(endBlock != -1) 
						{
							tmpS = tmpS.Substring(startBlock, endBlock - startBlock );
							result = '#' + tmpS;										
						}
					} 
				}
				// The key is saved even when empty, and the run-time branch reads it back with
				// GetSavedLicenseKey.
				context.SetSavedLicenseKey(type, result);
			}
			else
			{	
				
				// Any failure to read the saved key leaves result empty, and an empty saved key is
				// handled the same as a missing one.
				try
				{
					string s = context.GetSavedLicenseKey(type, null);
					if(s != null && s.Length > 0) result = s;
				}
				catch(Exception e) 
				{
					// NOOP
				}
			}
			return new LucaLicense(result);
		}     
	}
}
