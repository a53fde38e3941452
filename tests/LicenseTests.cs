/*
 * Tests LucaLicenseProvider against two hand-made license contexts and a scratch folder that is
 * rebuilt for every test. DesignContext stands in for a designer: it records the key the provider
 * saves and can resolve the assembly to a chosen path. RunContext stands in for run time: it hands
 * back a fixed key or throws. Design-time tests write LUCA.LIC files into subfolders and check
 * which file's first line becomes the key. One test also checks the control's fixed size and
 * background image.
 */
using System;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.ComponentModel.Design;
using Microsoft.Win32;
using NUnit.Framework;

using LUCA;
using CoreLUCA;

namespace CoreLUCA.Tests
{
	/// <summary>
	/// A designer's context: it records the saved key and, when AssemblyPath is set, resolves
	/// the assembly path as a designer does.
	/// </summary>
	class DesignContext : LicenseContext, ITypeResolutionService
	{
		public string Saved;
		public string AssemblyPath;

		public override LicenseUsageMode UsageMode
		{
			get{return LicenseUsageMode.Designtime;}
		}
		/// <summary>
		/// Only when AssemblyPath is set does this hand out itself as the type resolver; otherwise
		/// the provider gets no resolver and must find the file some other way.
		/// </summary>
		public override object GetService(Type type)
		{
			return type == typeof(ITypeResolutionService) && AssemblyPath != null ? this : null;
		}
		public override void SetSavedLicenseKey(Type type, string key)
		{
			Saved = key;
		}
		public string GetPathOfAssembly(AssemblyName name) { return AssemblyPath; }
		public Assembly GetAssembly(AssemblyName name) { return null; }
		public Assembly GetAssembly(AssemblyName name, bool throwOnError) { return null; }
		public Type GetType(string name) { return null; }
		public Type GetType(string name, bool throwOnError) { return null; }
		public Type GetType(string name, bool throwOnError, bool ignoreCase) { return null; }
		public void ReferenceAssembly(AssemblyName name) {}
	}

	/// <summary>
	/// A run-time context that hands out Key, or throws when Key is null.
	/// </summary>
	class RunContext : LicenseContext
	{
		public string Key;

		public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly)
		{
			if(Key == null)
				throw new InvalidOperationException("no saved key");
			return Key;
		}
	}

	[TestFixture]
	public class LicenseTests
	{
		string dir;

		[SetUp]
		public void MakeFolder()
		{
			// A random folder name keeps runs apart, and TearDown deletes it with everything the
			// test wrote.
			dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
		}

		[TearDown]
		public void RemoveFolder()
		{
			Directory.Delete(dir, true);
		}

		string LicFolder(string name, string firstLine)
		{
			string folder = Path.Combine(dir, name);
			Directory.CreateDirectory(folder);
			// Only the first line carries the key; the second line shows that later lines are not
			// used.
			File.WriteAllText(Path.Combine(folder, "LUCA.LIC"), firstLine + "\nsecond line\n");
			return folder;
		}

		static string Design(DesignContext context, Type type)
		{
			// Design time needs the returned license and the saved key to match, so the helper
			// checks both and hands back the saved one.
			License license = new LucaLicenseProvider().GetLicense(context, type, null, true);
			Assert.AreEqual(context.Saved, license.LicenseKey);
			return context.Saved;
		}

		[Test]
		public void DesignTimeKeyIsTheTextBetweenTheFirstTwoSpaces()
		{
			DesignContext context = new DesignContext();
			context.AssemblyPath = Path.Combine(LicFolder("good", "name KEY-123 rest"), "CoreLUCA.dll");
			// For "name KEY-123 rest" the key is the text between the first two spaces, "KEY-123",
			// and the expected result has '#' in front of it.
			Assert.AreEqual("#KEY-123", Design(context, typeof(VportCtrl)));

			context.AssemblyPath = Path.Combine(LicFolder("short", "owner KEY-123"), "CoreLUCA.dll");
			// "owner KEY-123" has only one space, so the expected key is empty.
			Assert.AreEqual("", Design(context, typeof(VportCtrl)));
		}

		[Test]
		public void DesignTimeRegistryValueComesBeforeTheDesignerPath()
		{
			DesignContext context = new DesignContext();
			context.AssemblyPath = Path.Combine(LicFolder("designer", "name DESIGNER rest"), "CoreLUCA.dll");
			// This writes to the local machine hive, so the test can only run with permission to
			// write there.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Ixronex\Luca");
			try
			{
				key.SetValue("LicFile", Path.Combine(LicFolder("registry", "name REGISTRY rest"), "LUCA.LIC"));
				// Both files exist, and the expected key is REGISTRY, which shows that the
				// registry value wins over the designer path.
				Assert.AreEqual("#REGISTRY", Design(context, typeof(VportCtrl)));
			}
			finally
			{
				key.Close();
				// The whole parent tree is deleted, not only the subkey created above.
				Registry.LocalMachine.DeleteSubKeyTree(@"Software\Ixronex");
			}
		}

		[Test]
		public void DesignTimeFallsBackToTheModuleFolder()
		{
			// A copy of the library in the folder, so that its module lives there.
			string folder = LicFolder("module", "name MODULE rest");
			string copy = Path.Combine(folder, "CoreLUCA.dll");
			File.Copy(typeof(VportCtrl).Assembly.Location, copy);
			// LoadFile loads the copy, so the type's module lives in the folder. The context has
			// no AssemblyPath, so the provider is left with only the module location.
			Type type = Assembly.LoadFile(copy).GetType("CoreLUCA.VportCtrl");
			Assert.AreEqual("#MODULE", Design(new DesignContext(), type));
		}

		[Test]
		public void RunTimeReturnsTheSavedKeyOrEmpty()
		{
			RunContext context = new RunContext();
			context.Key = "#SAVED";
			Assert.AreEqual("#SAVED", new LucaLicenseProvider().GetLicense(context, typeof(VportCtrl), null, true).LicenseKey);
			context.Key = null;
			// With Key null, RunContext throws, and the test expects an empty key rather than the
			// exception.
			Assert.AreEqual("", new LucaLicenseProvider().GetLicense(context, typeof(VportCtrl), null, true).LicenseKey);
		}

		[Test]
		public void ControlHasItsImageAndStaysIconSized()
		{
			VportCtrl ctrl = new VportCtrl();
			Assert.IsNotNull(ctrl.BackgroundImage);
			ctrl.Size = new System.Drawing.Size(100, 50);
			// The size asked for is 100x50, yet it is expected to come back as 32x32.
			Assert.AreEqual(new System.Drawing.Size(32, 32), ctrl.Size);
			ctrl.Dispose();
		}
	}
}
