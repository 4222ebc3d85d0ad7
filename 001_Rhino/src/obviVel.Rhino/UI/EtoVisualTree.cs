/*
 * Walks an Eto control tree depth first, handling each node before its children. The walk goes
 * into the single Content of an Expander, Panel or Scrollable, and into every child of any other
 * Container. A null root or null Content ends that branch without error.
 */
using System;
using obviVel.Rhino.UI.Controls;
using Eto.Forms;

namespace obviVel.Rhino.UI;

/// <summary>
/// Eto 컨트롤 트리를 Expander/Panel/Scrollable의 Content와 Container의 자식까지 재귀적으로 순회.
/// </summary>
internal static class EtoVisualTree
{
    public static void Walk(this Eto.Forms.Control root, Action<Eto.Forms.Control> action)
    {
        if (root == null) return;
        action(root);
        if (root is Expander exp)
            Walk(exp.Content, action);
        else if (root is Panel p)
            Walk(p.Content, action);
        else if (root is Scrollable scrollable)
            Walk(scrollable.Content, action);
        else if (root is Container container)
        {
            foreach (var child in container.Controls)
                Walk(child, action);
        }
    }

    public static bool Any(this Eto.Forms.Control root, Func<Eto.Forms.Control, bool> predicate)
    {
        if (root == null) return false;
        // Returns at the first control the predicate accepts. Siblings after a match are not
        // visited.
        if (predicate(root)) return true;
        if (root is Expander exp)
            return Any(exp.Content, predicate);
        if (root is Panel panel)
            return Any(panel.Content, predicate);
        if (root is Scrollable scrollable)
            return Any(scrollable.Content, predicate);
        if (root is Container container)
        {
            // Children are tried in order, and the loop stops at the first subtree that reports a
            // match.
            foreach (var child in container.Controls)
            {
                if (Any(child, predicate)) return true;
            }
        }

        return false;
    }
}
