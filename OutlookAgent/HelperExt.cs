using System;
using System.Collections.Generic;
using System.Windows.Forms;
using static OutlookAgentLib.Log;
using OutlookAgentLib;

namespace OutlookAgent
{
  /// <summary>
  /// Extensions methods that provide utility to agent.
  /// </summary>
  public static class HelperExt
  {
    #region Control Synchronized Access

    /// <summary>
    /// Thread-safe access to UI control.
    /// Example:
    /// materialSingleLineTextFieldUserData.SetSafe(() => materialSingleLineTextFieldUserData.Text = "");
    /// </summary>
    /// <param name="ctrl">UI Control reference.</param>
    /// <param name="act">Code block that is invoke synchronously.</param>
    public static void SetSafe(this Control ctrl, Action act) => ctrl.Invoke(act);

    /// <summary>
    /// Thread-safe access to UI control for return value.
    /// Example:
    /// var data = materialSingleLineTextFieldUserData.GetSafe(() => materialSingleLineTextFieldUserData.Text);
    /// </summary>
    /// <param name="ctrl">UI Control reference.</param>
    /// <param name="func">Function that returns a value.</param>
    public static object GetSafe(this Control ctrl, Func<object> func) => ctrl.Invoke(func);

    #endregion Control Synchronized Access
    /// <summary>
    /// Add Switch without value to ProcessArg list.
    /// </summary>
    /// <param name="list">ProcessArg list.</param>
    /// <param name="name">Switch name.</param>
    public static void AddArg(this List<OutlookAgentLib.ProcessArg> list, string name)
    {
      // A value-less switch is stored with Value "" rather than null.
      list.Add(new OutlookAgentLib.ProcessArg { Cmd = name, Value = "" });
    }

    /// <summary>
    /// Add Switch and value to ProcessArg list.
    /// </summary>
    /// <param name="list">ProcessArg list.</param>
    /// <param name="name">Switch name.</param>
    /// <param name="value">Switch value.</param>
    /// <exception cref="ArgumentException">Thrown if Switch value is null or empty</exception>
    public static void AddArg(this List<OutlookAgentLib.ProcessArg> list, string name, string value)
    {
      // Required switch: a null or empty value throws, naming the switch, e.g. "X value is null or
      // empty" for name "X". Nothing is added.
      if (string.IsNullOrEmpty(value))
      {
        throw new ArgumentException($"{name} value is null or empty");
      }
      list.Add(new OutlookAgentLib.ProcessArg { Cmd = name, Value = value });
    }

    /// <summary>
    /// Add Optional Switch and value to ProcessArg list.
    /// </summary>
    /// <param name="list">ProcessArg list.</param>
    /// <param name="name">Switch name.</param>
    /// <param name="value">Switch value.</param>
    public static void AddArgOpt(this List<OutlookAgentLib.ProcessArg> list, string name, string value)
    {
      // Optional switch: a null or empty value is logged at verbose level and the switch is left
      // out entirely, so no switch is passed with a blank value.
      if (string.IsNullOrEmpty(value))
      {
        Verbose(name + " value is null or empty");
        return;
      }
      list.Add(new OutlookAgentLib.ProcessArg { Cmd = name, Value = value });
    }

  }
}
