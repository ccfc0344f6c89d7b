/*
 * Holds leaf description nodes, each ending a Parent chain, and finds ancestors shared by several
 * chains. MarkReusedNodes flags repeated nodes level by level, and ExtractReusedNodes lists those
 * nodes once per target hash ahead of each leaf.
 */
using System.Collections;
using System.Collections.Generic;

namespace RentaRel.GuiAutomation.Description;

public class DescriptionNodeCollection : IEnumerable<ObjectDescriptionNode>
{
  private readonly List<ObjectDescriptionNode> _leafNodes;

  public void Add(ObjectDescriptionNode newLeaf)
  {
    _leafNodes.Add(newLeaf);
  }

  public void Set(ObjectDescriptionNode? changedLeafNode, int index)
  {
    // Set(x, 3) on a two-entry list adds nulls at indices 2 and 3, then stores x at 3; null slots
    // are skipped elsewhere.
    while (_leafNodes.Count <= index) 
      _leafNodes.Add(null);
    _leafNodes[index] = changedLeafNode;
  }

  public ObjectDescriptionNode[] ToArray()
  {
    return _leafNodes.ToArray();
  }

  public DescriptionNodeCollection()
  {
    _leafNodes = new List<ObjectDescriptionNode>();
  }

  public void ClearReusedFlags()
  {
    foreach (ObjectDescriptionNode leafNode in _leafNodes)
      leafNode?.ClearVariableFlags();
  }

  public void MarkReusedNodes()
  {
    ClearReusedFlags();
    // Pass d looks at the d-th node up each chain, with 1 being the leaf; passes end once no chain
    // reaches an unflagged node.
    int depth = 1;
    bool hasUnmarkedNodes = true;
    while (hasUnmarkedNodes)
    {
      hasUnmarkedNodes = false;
      foreach (ObjectDescriptionNode leaf in _leafNodes)
      {
        if (leaf == null) continue;
        int parentDepth = 1;
        var node = leaf;
        // The climb halts at a flagged node, so ancestors above a repeated node are never
        // examined.
        while (parentDepth < depth && (node is { VariableFlag: false }))
        {
          parentDepth++;
          node = node.Parent;
        }

        if (node is not {VariableFlag: false}) continue;
        hasUnmarkedNodes = true;
        // A node with a zero target hash is never flagged.
        if (node.TargetObjectHashCode != 0 && OccursMultipleTimes(node))
          node.VariableFlag = true;
      }

      depth++;
    }
  }

  public DescriptionNodeCollection ExtractReusedNodes()
  {
    MarkReusedNodes();
    var result = new DescriptionNodeCollection();
    var addedTargetObjectIds = new List<int>();
    foreach (ObjectDescriptionNode leafNode in _leafNodes)
    {
      if (leafNode == null) continue;
      foreach (var node in leafNode.ToStack())
      {
        // Flagged ancestors are added once per target hash, while the leaf itself is always
        // appended.
        if (!node.VariableFlag || addedTargetObjectIds.Contains(node.TargetObjectHashCode)) continue;
        result.Add(node);
        addedTargetObjectIds.Add(node.TargetObjectHashCode);
      }

      result.Add(leafNode);
    }

    return result;
  }

  private bool OccursMultipleTimes(ObjectDescriptionNode aNode)
  {
    bool found = false;
    foreach (ObjectDescriptionNode leafNode in _leafNodes)
    {
      for (var node = leafNode; node != null; node = node.Parent)
      {
        // The node's own chain gives one match, so a second match is needed.
        if (!node.Equals(aNode)) continue;
        if (found)
          return true;
        found = true;
      }
    }

    return false;
  }

  #region Implementation of IEnumerable
  public IEnumerator<ObjectDescriptionNode> GetEnumerator()
  {
    return _leafNodes.GetEnumerator();
  }

  IEnumerator IEnumerable.GetEnumerator()
  {
    return _leafNodes.GetEnumerator();
  }
  #endregion
}
