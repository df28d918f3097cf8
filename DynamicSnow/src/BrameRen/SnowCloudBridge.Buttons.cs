/*
 * Finds the game's own UI button for one weather profile. The controller's public fields and
 * properties are searched for list-like members holding exactly one entry per profile; the first
 * whose entry at the profile index resolves to a Button is the profile's button.
 */
using System.Reflection;
using UnityEngine.UI;

namespace BrameRen;

internal sealed partial class SnowCloudBridge
{
    /// <summary>
    /// Returns false when no member with as many entries as there are profiles yields a button at
    /// id; source names the type, member and index where the button was found.
    /// </summary>
    private bool TryGetWeatherButton(int id, out Button? button, out string source)
    {
        button = null;
        source = "";
        if (_controller == null || id < 0 || id >= _count) return false;
        var type = _controller.GetType();
        foreach (var member in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
        {
            object? list = null;
            try
            {
                if (member is FieldInfo field) list = field.GetValue(_controller);
                else if (member is PropertyInfo prop && prop.GetIndexParameters().Length == 0) list = prop.GetValue(_controller);
            }
            catch { continue; }
            if (list == null || ReadCount(list) != _count) continue;
            button = AsButton(ReadIndex(list, id));
            if (button == null) continue;
            source = type.Name + "." + member.Name + "[" + id + "]";
            return true;
        }
        return false;
    }
}
