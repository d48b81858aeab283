/*
 * Base class for an application that is a single instance per concrete type CType and holds the
 * active project, short name and version as properties. The constructor stores itself in
 * ICApplication.Instance and adds every CObject reported by CObject.Created to the Objects
 * registry. That subscription ends when Disposables is disposed. AppDirectory is built from
 * ShortName under the user's local application data folder.
 */
using System;
using System.Text.Json.Serialization;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Core.Attributes;
using Core.Misc;
using DynamicData;
using Metalama.Patterns.Memoization;
using Splat;

namespace Core
{
    public class CApplication<CType, PType> : CObject, ICApplication
       where CType : CApplication<CType, PType>, new()
       where PType : CProject, new()
    {
        [Internal]
        public IProperty<PType?> ActiveProjectProperty;
        [Internal]
        public IProperty<string> ShortNameProperty;
        [Internal]
        public IProperty<Version?> VersionProperty;

        /// <summary>
        /// The first read creates CType through its parameterless constructor, and that constructor
        /// also sets ICApplication.Instance; later reads return the same object.
        /// </summary>
        [Memoize]
        public static CType Instance
         => field ??= new CType();

        /// <summary>
        /// Worked out on each read: with the default ShortName "DefaultApp" this is the local
        /// application data folder joined with "DefaultApp", so changing ShortName changes the
        /// result.
        /// </summary>
        public string AppDirectory =>
             System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ShortName);

        public string ShortName
        {
            get => ShortNameProperty.Value;
            set => ShortNameProperty.Value = value;
        }

        public Version Version
        {
            get => VersionProperty.Value;
            set => VersionProperty.Value = value;
        }

        public PType? ActiveProject
        {
            get => ActiveProjectProperty.Value;
            set => ActiveProjectProperty.Value = value;
        }

        /// <summary>
        /// The cast accepts null, but a project of any type other than PType throws
        /// InvalidCastException.
        /// </summary>
        CProject? ICApplication.ActiveProject { get => ActiveProject; set => ActiveProject = (PType?)value; }
        Registry<CObject> ICApplication.Objects => Objects;
        public Registry<CObject> Objects = new Registry<CObject>();

        public CApplication(
          )
        {
            ShortNameProperty = this.AddCompileTimeProperty<string>("ShortName", "DefaultApp");
            VersionProperty = this.AddCompileTimeProperty<Version?>("Version", null);
            ActiveProjectProperty = this.AddCompileTimeProperty<PType?>("ActiveProject", null);
            // This is set while the base constructor runs, before any constructor body of CType
            // has run.
            ICApplication.Instance = this;
            // Objects reported after this subscription are added until Disposables is disposed.
            CObject.Created.Subscribe(o =>
            {
                Objects.Add(o);
            }).DisposeWith(Disposables);
            Name = "DefaultApplication";
        }


        #region Platform

        /// <summary>
        /// Checks only the running operating system; for example, Android gives false here and true
        /// from IsMobile.
        /// </summary>
        public bool IsDesktop() => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();
        public bool IsMobile() => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
        #endregion
    }
}
