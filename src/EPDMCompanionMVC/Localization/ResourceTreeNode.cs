using System.Collections.Generic;
using System.Text;

namespace EPDMCompanionMVC.Localization
{
  /// <summary>
  /// Represents a node in a tree mirroring JSON file hierarchy.
  /// </summary>
  public class ResourceTreeNode
    {
        /// <summary>
        /// Name of this node.
        /// </summary>
        public string name;

        /// <summary>
        /// Value held by this node. Null for non-childless nodes.
        /// </summary>
        public string value;

        /// <summary>
        /// Children of this node. Null value indicates that this node is childless.
        /// </summary>
        public List<ResourceTreeNode> children;

        /// <summary>
        /// Parent node of this node. Null if root node.
        /// </summary>
        public ResourceTreeNode parent;

        /// <summary>
        /// Root node of the tree this node belongs to. Null if root node.
        /// </summary>
        public ResourceTreeNode root;

        /// <summary>
        /// Should only be used for creating child nodes.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public ResourceTreeNode(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// Initializes this ResourceTreeNode with a null name, value, parent and children.
        /// </summary>
        public ResourceTreeNode()
        {
            
        }

        /// <summary>
        /// Builds a root named treeName and adds one dotted key under it, so "A.B" with value "x"
        /// yields root -&gt; A -&gt; B holding "x".
        /// </summary>
        public static ResourceTreeNode CreateTree(string treeName, string key, string value)
        {
            ResourceTreeNode tree = new ResourceTreeNode() { name = treeName };
            tree.createNode(key, value);
            return tree;
        }

        /// <summary>
        /// Creates a node tree given a key-value pair.
        /// 
        /// Key string is split by '.'
        /// 
        /// Nodes are checked if they exist. If not, they are created. Otherwise
        /// existing nodes will append new nodes.
        /// 
        /// Previously existing children should NOT be overwritten.
        /// </summary>
        /// <param name="key">the string path separated by dots whose nodes in the path will be created.</param>
        /// <param name="value">the value of the last node addressed.</param>
        /// <returns></returns>
        public ResourceTreeNode createNode(string key, string value)
        {
            // Insertion always starts from the tree's root, so calling this on an inner node still
            // interprets the key from the top.
            return (root != null ? root : this).createNode(new Queue<string>(key.Split('.')), value);
        }

        /// <summary>
        /// Goes down the tree until it reaches the correct node, then sets its
        /// value.
        /// </summary>
        /// <param name="keys"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected ResourceTreeNode createNode(Queue<string> keys, string value)
        {
            // Each call consumes one key segment; an empty key gives a single segment with an
            // empty name rather than failing.
            string key = keys.Dequeue();
            ResourceTreeNode nodeForKey = children != null 
                ? children.Find(c => c.name == key) : null;

            // A missing segment is created on the fly, so intermediate nodes exist with a null
            // value until a later key addresses them.
            if(nodeForKey == null)
            {
                nodeForKey = new ResourceTreeNode() { parent = this, name = key };
                nodeForKey.root = root != null ? root : this;
                
                if(children == null)
                {
                    children = new List<ResourceTreeNode>();
                }

                children.Add(nodeForKey);
            }

            // Only the last segment receives the value; existing children of that node stay, and
            // an existing value is overwritten.
            if(keys.Count == 0)
            {
                nodeForKey.value = value;
                return nodeForKey;
            }
            else
            {
                return nodeForKey.createNode(keys, value);
            }
        }

        /// <summary>
        /// Returns the value of a key, searching this node's tree for a matching key.
        /// </summary>
        /// <param name="key">The key to search - with each level separated by a period.</param>
        /// <returns>the value if found. null if not.</returns>
        public string GetValue(string key)
        {
            // Lookup starts at this node, not the root, so the key must be relative to the node it
            // is called on.
            Queue<string> keyComponents = new Queue<string>(key.Split('.'));
            return GetValue(keyComponents);
        }

        /// <summary>
        /// Returns or dequeues a value.
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        protected string GetValue(Queue<string> keys)
        {
            // Reached only when the key is consumed at this node; an empty queue here returns this
            // node's own value.
            if (keys.Count == 0) // Empty Queue
            {
                return value;
            }
            else //remove the first component of the key and find it in the children
            {
                string currentKey = keys.Dequeue();
                if(children == null)
                {
                    return null; //reached the end
                }

                ResourceTreeNode childNode = children.Find(c => c.name == currentKey);
                if (childNode == null)
                {
                    return null; //key was not found
                }
                else if(keys.Count == 0) // correct key found
                {
                    // Returns the value of an inner node too, which is null unless a key ended
                    // exactly there.
                    return childNode.value;
                }
                else
                {
                    return childNode.GetValue(keys);
                }
            }
        }

        /// <summary>
        /// Outputs this node JSON tree.
        /// </summary>
        /// <returns></returns>
        public static string ChildrenToJSON(ResourceTreeNode node)
        {
            var builder = new StringBuilder();

            ResourceNodeToJSON(node, builder);
            return builder.ToString();
        }

        /// <summary>
        /// Expects node.children to be non-null; a childless root would throw here.
        /// </summary>
        public static void ResourceNodeToJSON(ResourceTreeNode node, StringBuilder sb)
        {
            sb.AppendLine("{");

            for(int i = 0; i < node.children.Count; i++)
            {
                node.children[i].ChildToJSON(sb);
                if(i != node.children.Count - 1)
                {
                    sb.AppendLine(",");
                }
            }

            sb.AppendLine("}");
        }

        public void ChildToJSON(StringBuilder output)
        {
            output.Append("\"");
            output.Append(name);
            output.Append("\":");

            // Leaves become JSON strings; a null or empty value is written as "".
            if(children == null)
            {
                output.Append("\"");
                output.Append(string.IsNullOrEmpty(value) ? string.Empty : EncodeJSONString(value));
                output.Append("\"");
            }
            else
            {
                output.AppendLine("{");
                for(int i = 0; i < children.Count; i++)
                {
                    children[i].ChildToJSON(output);
                    if(i != children.Count - 1) //not the end of the array
                    {
                        output.Append(",");
                    }

                    output.AppendLine();
                }
                output.Append("}");
            }
        }

        public static string EncodeJSONString(string value)
        {
			// Quotes, backslashes and control characters take JSON escapes; names are written
			// with no escaping at all.
			return System.Web.HttpUtility.JavaScriptStringEncode(value);
        }

        /// <summary>
        /// Adds master's nodes that this tree lacks and recurses into names both share; values
        /// already in this tree are kept. Added nodes are the master's own instances, not copies,
        /// so both trees then share them.
        /// </summary>
        public void Merge(ResourceTreeNode master)
        {
            if(master.children != null)
            {
                if(children == null)
                {
                    children = new List<ResourceTreeNode>();
                }

                foreach(ResourceTreeNode masterItem in master.children)
                {
                    //Find if a child with the same name exists
                    ResourceTreeNode contains = children.Find(n => n.name == masterItem.name);
                    if(contains == null)
                    {
                        children.Add(masterItem);
                    }
                    else
                    {
                        contains.Merge(masterItem);
                    }
                }
            }
        }

        /// <summary>
        /// Constructs a tree with the same structure as the
        /// template node but with each node replaced for
        /// the ERROR_DEBUG_NOT_TRANSLATED message
        /// </summary>
        /// <param name="template">The tree from which the new structure will mirror</param>
        private static void CreateDebugNode(ResourceTreeNode parent, ResourceTreeNode template)
        {
            // Inner nodes are rebuilt empty and filled recursively; leaves get the placeholder
            // text in place of their value. The new nodes get a parent but no root.
            if (template.children != null)
            {
                var node = new ResourceTreeNode()
                {
                    parent = parent,
                    name = template.name,
                    children = new List<ResourceTreeNode>()
                };
                // parent.children must already be a list before this is called.
                parent.children.Add(node);

                foreach (var child in template.children)
                {
                    CreateDebugNode(node, child);
                }
            }
            else
            {
                parent.children.Add(new ResourceTreeNode()
                {
                    parent = parent,
                    name = template.name,
                    value = ERROR_DEBUG_NOT_TRANSLATED
                });
            }
        }

        private const string ERROR_DEBUG_NOT_TRANSLATED = "[Key not translated]";
    }
}
