using System;
using System.Drawing;
using System.Windows.Forms;
using TelveTix.ControlLibrary;
using TelveTix.CoreGraphics;

namespace TelveTix.Example
{
	/// <summary>
	/// A window holding an AdvancedPictureControl: the image named by the first argument,
	/// and, when a second argument names a node XML file, that tree as its graph overlay.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: TelveTix.Example.exe <image file> [<node xml file>]");
				return;
			}

			Form form = new Form();
			form.Text = "TelveTix - " + args[0];
			form.ClientSize = new Size(800, 600);

			AdvancedPictureControl picture = new AdvancedPictureControl();
			picture.Dock = DockStyle.Fill;
			form.Controls.Add(picture);

			picture.Image = Image.FromFile(args[0]);

			if (args.Length > 1)
			{
				picture.GraphOverlay = Node.Deserialize(args[1], null);
			}

			Application.Run(form);
		}
	}
}
