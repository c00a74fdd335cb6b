using System;
using System.Collections;

namespace TelveTix.CorePrimitives
{
	/// <summary>
	/// A collection of tags
	/// </summary>
	public class Tags
	{
		/// <summary>
		/// Tags in insertion order, each stored once and never empty. ToString emits them in this
		/// order.
		/// </summary>
		private ArrayList tagList = new ArrayList();

		/// <summary>
		/// Constructor for tags
		/// </summary>
		public Tags()
		{
		}

		/// <summary>
		/// Construct the tag using a string with tags separated by a period
		/// </summary>
		/// <param name="tags">The tags serialized as a string</param>
		public Tags(string tags)
		{
			AddTags(tags);
		}

		/// <summary>
		/// Parse the string-serialized tags into an array
		/// </summary>
		/// <param name="tags">The tags serialized as a string with each tag separated by a period</param>
		/// <returns>The tags as an array of strings</returns>
		private string[] ParseTags(string tags)
		{
			// Split the serialized tags into an array of tags
			string[] tagArray = tags.Split('.');

			// Trim the tags.
			for (int ix = 0; ix < tagArray.Length; ix++)
			{
				// Spaces around tags are dropped: " a . b " yields "a" and "b". All comparisons
				// are case-sensitive.
				tagArray[ix] = tagArray[ix].Trim();
			}

			return tagArray;
		}

		/// <summary>
		/// Add tags from a string representation to this tagging object
		/// </summary>
		/// <param name="tags">The tags to add</param>
		public void AddTags(string tags)
		{
			// Parse the tags out as an array of strings
			string[] tagArray = ParseTags(tags);

			// Add any tags that don't already exist
			foreach (string tag in tagArray)
			{
				// Empty entries, as from "a..b" or a trailing period, are skipped.
				if (tag != string.Empty && !tagList.Contains(tag))
					tagList.Add(tag);
			}
		}

		/// <summary>
		/// Remove a set of tags from the tagging object
		/// </summary>
		/// <param name="tags">The tags to be removed</param>
		public void RemoveTags(string tags)
		{
			// Parse the tags out as an array of strings
			string[] tagArray = ParseTags(tags);

			// Remove any tags that exist
			foreach (string tag in tagArray)
			{
				int ix = tagList.IndexOf(tag);

				// The list holds no duplicates, so removing the first match removes the tag.
				// Unknown tags are ignored.
				if (ix >= 0)
					tagList.RemoveAt(ix);
			}
		}

		/// <summary>
		/// Count how many of the tags fromm the supplied array are in this tag object
		/// </summary>
		/// <param name="tagArray">Array of strings representing tags to find</param>
		/// <returns>The number of tags matching</returns>
		public int CountMatchingTags(string[] tagArray)
		{
			int match = 0;

			foreach (string tag in tagArray)
			{
				// Each entry of the argument counts, so {"a", "a"} against a set holding "a" gives
				// 2.
				if (tagList.Contains(tag))
					match++;
			}

			return match;
		}

		/// <summary>
		/// Determines if a tag exists
		/// </summary>
		/// <param name="tag"></param>
		/// <returns></returns>
		public bool Contains(string tag)
		{
			bool bReturn = false;

			if (tagList.Contains(tag))
			{
				bReturn = true;
			}

			return bReturn;
		}

		/// <summary>
		/// Count how many of the supplied tags are present in this tag object
		/// </summary>
		/// <param name="tags">The serialized tags to count</param>
		/// <returns>The number of tags matching</returns>
		public int CountMatchingTags(string tags)
		{
			// Parse the tags into an array of strings
			string[] tagArray = ParseTags(tags);

			// Hand off to the array version of this function
			return CountMatchingTags(tagArray);
		}

		/// <summary>
		/// The tag string that represents the tags in this tag object
		/// </summary>
		public string TagString
		{
			get 
			{
				// Hand off to the to string function
				return this.ToString();
			}
			// Replaces the whole set rather than adding to it.
			set
			{
				// Clear the list
				tagList.Clear();

				// Add the tags
				AddTags(value);
			}
		}
											   		
		/// <summary>
		/// The string representation of the tags
		/// </summary>
		/// <returns>Returns the string representation of the tags</returns>
		override public string ToString()
		{
			// Example: Tags("b. a.b").ToString() gives "b.a".
			string tags = string.Empty;

			foreach (string item in tagList)
			{
				if (item != string.Empty)
				{
					if (tags == string.Empty)
					{
						tags += item;
					}
					else
					{
						tags = tags + "." + item;
					}
				}
			}

			return tags;
		}
	}
}
