/*
 * Turns an SVG into a CanvasNode. The SVG is read from a file or a resource, run through the
 * embedded svg.xsl stylesheet, and the output is deserialized. Preconverted sources skip the
 * transform. When caching is requested, the transformed stream is kept in a static list shared by
 * all instances and replayed on later imports with the same key.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Security.Policy;

using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.NodeLibrary {
	public class SvgImport {
		private string path;
		private bool isResource;
		private bool delayedImport;
		private bool preconverted;

		public SvgImport ()
		{
		}

		public SvgImport (string path)
		{
			this.path = path;
		}


		[System.Xml.Serialization.XmlAttribute ("path")]
		public string Path {
			get {
				return path;
			}
			set {
				// A leading '#' marks a resource name and is stripped, so " #logo.svg" is stored
				// as "logo.svg" with the resource flag set.
				string val = value.Trim ();

				if (val.StartsWith ("#")) {
					isResource = true;
					delayedImport = true;
					val = val.Substring (1);
				} else {
					isResource = false;
				}

				path = val;
			}
		}

		[System.Xml.Serialization.XmlAttribute ("preconverted")]
		public bool Preconverted {
			get {
				return preconverted;
			}
			set {
				preconverted = value;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool IsResourcePath {
			get {
				return isResource;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool DelayedImport {
			get {
				return delayedImport;
			}
		}

		/// <summary>
		/// cache of imports.
		/// </summary>
		private static SortedList cache = new SortedList ();

		public CanvasNode Import (bool useCache, object resourceSpace)
		{
			Stream source;

			// Preconverted input is deserialized directly and never touches the cache.
			if (preconverted) {
				if (isResource) {
					source = ResManager.GetStream (resourceSpace, path);
					return (CanvasNode)Node.Deserialize (source, resourceSpace, true, null);
				} else {
					return (CanvasNode)Node.Deserialize (path, null);
				}
			}

			// Resource keys join the resource space's assembly name with the resolved resource
			// path. File keys are lowercased, so paths that differ only in case share one entry.
			string key = isResource ? resourceSpace.GetType ().Assembly.FullName + "#" + ResManager.ResourcePath (resourceSpace, path) : path.ToLower ();

			if (useCache) {
				// The lock is held through deserialization because the cached stream is shared and
				// its position is reset on every read.
				lock (cache) {
					if (cache.ContainsKey (key)) {
						source = (Stream)cache[key];
						source.Seek (0, SeekOrigin.Begin);
						return (CanvasNode)Node.Deserialize (source, resourceSpace, false, null);
					}
				}
			}

			Stream xslStream = null, stream = null;
			XmlReader reader = null;
			MemoryStream converted = null;
			XmlDocument input = null;
			XslTransform xt = null;
			Stream res = null;
			CanvasNode cn = null;

			Evidence ev = new Evidence ();

			try {
				xslStream = ResManager.GetStream (this, "svg.xsl");

				reader = new XmlTextReader (xslStream);
				xt = new XslTransform ();
				xt.Load (reader, null, ev);

				input = new XmlDocument ();
				// With no resolver, external references in the SVG are not fetched while it loads.
				input.XmlResolver = null;

				if (isResource) {
					res = ResManager.GetStream (resourceSpace, path);
					input.Load (res);
				} else {
					input.Load (path);
				}

				converted = new MemoryStream ();
				xt.Transform (input, new XsltArgumentList (), converted, null);

				converted.Seek (0, System.IO.SeekOrigin.Begin);

				cn = (CanvasNode)Node.Deserialize (converted, resourceSpace, false, null);
				
				// The stream is rewound again so that a cached copy starts at the beginning.
				converted.Seek (0, SeekOrigin.Begin);

				if (useCache) {
					lock (cache) {
						cache[key] = converted;
						// Clearing the local keeps the finally block from closing the stream now
						// owned by the cache.
						converted = null;
					}
				}
			} catch (Exception e) {
				throw e;
			} finally {
				if (xslStream != null)
					xslStream.Close ();

				if (reader != null)
					reader.Close ();

				if (converted != null)
					converted.Close ();

				if (res != null)
					res.Close ();
			}

			return cn;
		}
	}
}
