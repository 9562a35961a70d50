/*
 * Models a tree of named entries in which a node with children is treated as a directory and a
 * node without children as a file. Paths are '/'-joined strings: BuildPath fills them in top-down,
 * and GetChild walks them one segment at a time. XmlSerializer writes the tree to XML and reads it
 * back using the public fields, including the children lists.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.IO;

namespace Caltaro
{
	public class Node
	{
		// list of child nodes for this node
		public List<Node> children;
		public Node parent;
		// filename of this item
		public string filename;
		// path of this item
		public string path;
		
		/// <summary>
		/// Both filename and path start as the given name, so a root built this way puts its
		/// children's paths under that name.
		/// </summary>
		public Node (string name)
		{
			this.children = new List<Node>();
			this.filename = name;
			this.path = name;
		}
		
		public Node ()
		{
			this.children = new List<Node>();
			this.filename = "";
			this.path = "";
		}

		public void AddNode(Node node)
		{
			children.Add(node);
		}
		
		/// <summary>
		/// Run this after the tree is built, from a node whose path is already set; with root path
		/// "r", child "a" and grandchild "b", they become "r/a" and "r/a/b", while an empty root
		/// path gives "/a".
		/// </summary>
		public void BuildPath()
		{
			foreach(Node child in children)
			{
				child.path = this.path + "/" + child.filename;
				if(child.children.Count > 0)
				{
					child.BuildPath();
				}
			}
		}
		
		// returns filenames in this node as a list of strings
		public string[] GetFileNames()
		{
			List<string> files = new List<string>();
			foreach(Node child in children)
			{
				// A child with no children counts as a file, so an empty directory appears here
				// and not in GetDirectoryNames.
				if(child.children.Count == 0)
				{
					files.Add(child.filename);
				}
			}
			
			return files.ToArray();
		}
		
		// returns directory names if any
		public string[] GetDirectoryNames()
		{
			List<string> dirs = new List<string>();
			foreach(Node child in children)
			{
				if(child.children.Count > 0)
				{
					dirs.Add(child.filename);
				}
			}
			
			return dirs.ToArray();
		}
		
		// returns a list of file nodes contained in this.children
		public Node[] GetFileNodes()
		{
			List<Node> files = new List<Node>();
			foreach(Node child in children)
			{
				if(child.children.Count == 0)
				{
					files.Add(child);
				}
			}
			
			return files.ToArray();
		}
		
		// returns a list of directory nodes contained in this.children
		public Node[] GetDirectoryNodes()
		{
			List<Node> dirs = new List<Node>();
			foreach(Node child in children)
			{
				if(child.children.Count > 0)
				{
					dirs.Add(child);
				}
			}
			
			return dirs.ToArray();
		}
		
		/// <summary>
		/// Empty segments from leading, trailing or doubled slashes are skipped, so "/a/b" and
		/// "a//b" both reach b. An empty string returns this node, and any unmatched segment
		/// returns null. The first child with a matching filename wins.
		/// </summary>
		public Node GetChild(string filepath)
		{
			string[] paths = filepath.Split(new char[] {'/'});
			Node node = this;
			
			bool fail = false;
			for(int i = 0; i < paths.Length; i++)
			{
				// empty string arises from beginning split character
				if(paths[i] != "")
				{
					bool found = false;
					foreach(Node child in node.children)
					{
						if(child.filename == paths[i])
						{
							node = child;
							found = true;
							break;
						}
					}	
					
					if(!found)
					{
						fail = true;
						break;
					}
				}
			}
			
			if(!fail)
			{
				return node;
			}
			else
			{
				return null;
			}
		}
		
		public void NodeToXMLFile(string filename)
		{
			TextWriter writer = new StreamWriter(filename);
			XmlSerializer serializer = new XmlSerializer(typeof(Node));
			serializer.Serialize(writer, this);
			writer.Close();
		}
		
		public string NodeToXMLStr()
		{
			StringWriter writer = new StringWriter();
			XmlSerializer serializer = new XmlSerializer(typeof(Node));
			serializer.Serialize(writer, this);
			
			return writer.ToString();
		}
		
		private static XmlReaderSettings SafeReaderSettings()
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			// A DOCTYPE in the input makes reading throw, and with no resolver no external
			// resources are fetched.
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			return settings;
		}
		
		public void XMLFileToNode(string filename)
		{
			Node node;
			
			TextReader reader = new StreamReader(filename);
			XmlSerializer serializer = new XmlSerializer(typeof(Node));
			node = (Node)serializer.Deserialize(XmlReader.Create(reader, SafeReaderSettings()));
			reader.Close();
			
			// Only children and filename come from the loaded node; this node's path and parent
			// keep their previous values.
			this.children = node.children;
			this.filename = node.filename;
		}
		
		public void XMLStrToNode(string xml)
		{
			Node node;
			
			StringReader reader = new StringReader(xml);
			XmlSerializer serializer = new XmlSerializer(typeof(Node));
			node = (Node)serializer.Deserialize(XmlReader.Create(reader, SafeReaderSettings()));
			
			this.children = node.children;
			this.filename = node.filename;
		}
	}
}
