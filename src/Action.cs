/*
 * Holds one change: its kind, a name and a new name.
 */
using System;

namespace Tangram;

public class Action
{
    public ActionType type;
    public string name;
    public string newName;
    public enum ActionType
    {
        Add,
        Update,
        Delete
    }
}
