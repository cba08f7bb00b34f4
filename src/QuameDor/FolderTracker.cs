using System;
using System.Collections.Generic;
using System.IO;

namespace QuameDor
{
    /// <summary>
    /// Maintains a trie-based collection to track visited folder paths with ancestor hierarchy support.
    /// Visiting a folder automatically clears all descendant paths, and IsFolderVisited checks ancestors efficiently.
    /// </summary>
    public class FolderTracker
    {
        private readonly TrieNode _root;
        private readonly object _lock = new object();
        private readonly char _separator = Path.DirectorySeparatorChar;

        /// <summary>
        /// Initializes a new instance of FolderTracker with an optional checkpoint.
        /// </summary>
        /// <param name="checkpoint">Existing visited folders to start with.</param>
        public FolderTracker(IEnumerable<string> checkpoint = null)
        {
            _root = new TrieNode();
            if (checkpoint != null)
            {
                foreach (var folderPath in checkpoint)
                {
                    // This runs before the instance is shared, yet each call still takes the lock.
                    // Marking an ancestor that appears later in the checkpoint collapses its
                    // descendants.
                    MarkFolderAsVisited(folderPath);
                }
            }
        }

        /// <summary>
        /// Clears all the visited folder paths from collection.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                ClearRecursiveLocked(_root.Children);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the collection is empty (no nodes in the trie).
        /// </summary>
        /// <returns>True if the trie empty, otherwise false</returns>
        public bool IsEmpty
        {
            get
            {
                // Every path starts with its root's node ("/", "C:\"), so a visited root is a child too.
                lock (_lock) { return _root.Children.Count == 0; }
            }
        }

        /// <summary>
        /// Checks if the specified folder path or any ancestor path has been visited.
        /// </summary>
        /// <param name="path">The path to check (can be directory or file path).</param>
        /// <returns>True if this path or any ancestor has been visited.</returns>
        public bool IsFolderVisited(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            string normalized = NormalizePath(path);
            string[] components = SplitPath(normalized);

            lock (_lock)
            {
                TrieNode current = _root;

                // Traverse the path checking each ancestor
                foreach (string component in components)
                {
                    // Check if current node is marked as visited (ancestor check)
                    if (current.IsVisited)
                    {
                        return true;
                    }

                    // Move to the next node
                    if (!current.Children.TryGetValue(component, out current))
                    {
                        // Path doesn't fully exist in trie
                        return false;
                    }
                }

                // Check if the final path itself is visited
                return current.IsVisited;
            }
        }

        private uint ClearRecursiveLocked(Dictionary<string, TrieNode> children)
        {
            // The count covers all nodes below the given level, counted before they are cleared.
            uint removedNodes = (uint)children.Count;
            foreach (var kvp in children)
            {
                removedNodes += ClearRecursiveLocked(kvp.Value.Children);
            }
            children.Clear();
            return removedNodes;
        }

        /// <summary>
        /// Marks the specified folder path as visited and removes all child paths.
        /// Creates intermediate nodes in the trie structure as needed.
        /// </summary>
        /// <param name="path">The folder path to mark as visited.</param>
        /// <returns>The number of nodes removed under this path if it was not already visited.</returns>
        public uint MarkFolderAsVisited(string path)
        {
            uint removedNodes = 0;
            if (string.IsNullOrWhiteSpace(path))
            {
                return 0;
            }

            lock (_lock)
            {
                string normalized = NormalizePath(path);
                string[] components = SplitPath(normalized);

                TrieNode current = _root;

                // Navigate/create the trie structure
                foreach (string component in components)
                {
                    // If an ancestor is already visited, don't add this path
                    if (current.IsVisited)
                    {
                        return removedNodes;
                    }

                    // Create child node if it doesn't exist
                    if (!current.Children.TryGetValue(component, out var child))
                    {
                        child = new TrieNode();
                        current.Children[component] = child;
                    }
                    current = child;
                }

                // Mark the final node as visited
                current.IsVisited = true;

                // Clear all child paths - they're now under a visited ancestor
                removedNodes = ClearRecursiveLocked(current.Children);
            }

            return removedNodes;
        }


        /// <summary>
        /// Gets the total number of nodes in the trie structure.
        /// </summary>
        /// <returns>Total node count including intermediate nodes.</returns>
        public int NodeCount
        {
            get
            {
                lock (_lock)
                {
                    return CountNodes(_root);
                }
            }
        }

        /// <summary>
        /// Gets all visited folder paths from the trie.
        /// </summary>
        /// <returns>An enumerable of all visited paths.</returns>
        public IEnumerable<string> GetVisitedPaths()
        {
            var result = new List<string>();
            lock (_lock)
            {
                CollectVisitedPaths(_root, new List<string>(), result);
            }
            return result;
        }

        private void CollectVisitedPaths(TrieNode node, List<string> currentPath, List<string> result)
        {
            if (node.IsVisited)
            {
                // This node represents a complete path
                if (currentPath.Count > 0)
                {
                    // The first component is the root ("/", "C:\" or "\\server\share"), so the
                    // joined path is a full path.
                    string path = Path.Combine(currentPath.ToArray());
                    result.Add(path);
                }
                // Descendants of a visited node have already been cleared when it was marked, so
                // there is nothing below to collect.
                return; // Don't traverse children once we find a visited node
            }

            // Continue traversing children
            foreach (var kvp in node.Children)
            {
                currentPath.Add(kvp.Key);
                CollectVisitedPaths(kvp.Value, currentPath, result);
                currentPath.RemoveAt(currentPath.Count - 1);
            }
        }

        private int CountNodes(TrieNode node)
        {
            // The root node is included, so an empty tracker reports 1.
            int count = 1; // Count this node
            foreach (var child in node.Children.Values)
            {
                count += CountNodes(child);
            }
            return count;
        }

        private string NormalizePath(string path)
        {
            // Get full path - this handles drive changes automatically
            string fullPath = Path.GetFullPath(path);
            
            // Remove trailing separator, except that of a root such as "/"
            return Path.TrimEndingDirectorySeparator(fullPath);
        }

        private string[] SplitPath(string normalizedPath)
        {
            // Split path by directory separator; the root is kept whole as the first component
            string root = Path.GetPathRoot(normalizedPath);
            return normalizedPath.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, 
                StringSplitOptions.RemoveEmptyEntries).Prepend(root).ToArray();
        }

        private class TrieNode
        {
            public Dictionary<string, TrieNode> Children { get; }
            public bool IsVisited { get; set; }

            public TrieNode()
            {
                // Components are matched case-insensitively on every platform, so paths differing
                // only in case share one node.
                Children = new Dictionary<string, TrieNode>(StringComparer.OrdinalIgnoreCase);
                IsVisited = false;
            }
        }
    }
}
