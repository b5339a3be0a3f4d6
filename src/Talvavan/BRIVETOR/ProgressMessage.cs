/*
 * Defines the install progress steps, message severities, user replies and UI modes, and
 * RuntimeInfo, an EventArgs that carries one installer run's state. That state covers the package
 * and reader, folders, command, mode and result. It also carries the current progress and message,
 * popup fields such as title, buttons and timeout, and the Reply and SelectedButton fields for the
 * answer.
 */
using PelsaNix;
using System;
using System.Diagnostics;

namespace PelsaNix
{
	public enum ProgressStep
	{
		Sfx,
		Prepare,
		Setup,
		Download,
		Extract,
		Install,
		Uninstall,
		PostInstall,
		Done
	}

	public enum ProgressMessageType
	{
		None,
		Debug,
		Info,
		Warning,
		Error,
		Fatal,
		Popup
	}

	public enum ProgressReply
	{
		OK,
		Abort,
		Retry,
		Button
	}

	public enum UIMode
	{
		Hidden,
		Minimal,
		Interactive,
		Reduced,
		Silent
	}
}

namespace Talvavan.BRIVETOR
{
	public class RuntimeInfo : EventArgs
	{
		public BRIVETORPackage Package;
        public QCCReader BRIVETORReader;

        public string ResourceFolder;
		public string TargetFolder;
		public clVerbs Command;
		public bool isSfx;
		public string SfxFile;
		public string PackageFile;
		public string BeforeExtractionPackageFile;
		public UIMode GUIMode;           
		public ResultCode Result;
		public ProgressStep step;
		public int percentage;
		public ProgressMessageType messageType;
		public string message;
		public string title;
		public string[] Buttons;
		public int PopupTimeout;
		public ProgressReply Reply;
		public int SelectedButton;
	}
}
