/*
 * Loads saved settings from the JSON file at jsonSettingsPath and applies them to the export
 * controller, the export panel and the blur settings page, then calls SendExportState. The text is
 * parsed once into a JObject root. Every key lookup and conversion goes through four helpers that
 * build C# runtime-binder call sites, so each access is bound at run time against the token's
 * dynamic members. Catch-all try blocks wrap the groups of settings, so a bad value stops only the
 * rest of its own block. A missing or unreadable file ends reading silently, and SendExportState
 * still runs.
 */
using App;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Markup;
using Microsoft.CSharp.RuntimeBinder;
using VideoOS.Platform.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace App.Detection
{
    public partial class ExportControl : ViewItemWpfUserControl
    {
        /// <summary>
        /// Reads the settings file and applies each group in a fixed order: two panel strings,
        /// server connection, blur page values, then two panel flags. Any exception outside the
        /// inner blocks lands in the outermost catch and skips every remaining group, but it never
        /// skips the final SendExportState call.
        /// </summary>
        private void ApplyJsonSettings()
        {
            try
            {
                using (StreamReader streamReader = new StreamReader(jsonSettingsPath))
                {
                    string text = streamReader.ReadToEnd();
                    JsonConvert.DeserializeObject(text);
                    object root = JObject.Parse(text);
                    // Both strings start from the same StringTable default. They keep it if the
                    // nested lookup below throws.
                    string text2 = StringTable.GetString12();
                    string text3 = StringTable.GetString12();
                    
                    try
                    {
                        
                        // Equivalent to the dynamic expression root.a.b.c() with the three names
                        // from StringTable. If either member is missing or the call fails, the
                        // shared catch leaves both strings at their defaults. It also skips text3
                        // when text2 fails.
                        text2 = (dynamic)InvokeSettingMember(GetSettingMember(GetSettingMember(root, StringTable.GetString250()), StringTable.GetString289()), StringTable.GetString34());
                        
                        text3 = (dynamic)InvokeSettingMember(GetSettingMember(GetSettingMember(root, StringTable.GetString250()), StringTable.GetString212()), StringTable.GetString34());
                        
                    }
                    catch
                    {
                    }
                    // A new ServerConnection replaces any earlier Options on every call, so values
                    // from a previous load never carry over. If the section below fails partway,
                    // the setters already run keep their values and the rest stay at these
                    // constructor defaults.
                    exportController.Options = new ServerConnection(false, StringTable.GetString12(), 80, StringTable.GetString12(), StringTable.GetString12());
                    try
                    {
                        // The check below skips all five setters when this nested member lookup
                        // yields null.
                        object obj = GetSettingMember(GetSettingMember(root, StringTable.GetString250()), StringTable.GetString243());
                        if ((dynamic)obj != null)
                        {
                            // The setters run in order: enabled, address, user name, password,
                            // port. They share one try, so an exception in one leaves every later
                            // setter unapplied. The enabled and port values are converted by
                            // static methods found by name on Convert and int, using the invariant
                            // culture.
                            exportController.Options.SetEnabled((bool)(dynamic)InvokeSettingStatic(typeof(Convert), StringTable.GetString290(), InvokeSettingMember(GetSettingMember(obj, StringTable.GetString167()), StringTable.GetString34()), CultureInfo.InvariantCulture));
                            exportController.Options.SetAddress((string)(dynamic)InvokeSettingMember(GetSettingMember(obj, StringTable.GetString142()), StringTable.GetString34(), CultureInfo.InvariantCulture));
                            exportController.Options.SetUserName((string)(dynamic)InvokeSettingMember(GetSettingMember(obj, StringTable.GetString291()), StringTable.GetString34(), CultureInfo.InvariantCulture));
                            // The stored value passes through a static JsonHelper method, chosen
                            // by name, before it reaches SetPassword.
                            exportController.Options.SetPassword((string)(dynamic)InvokeSettingStatic(typeof(JsonHelper), StringTable.GetString292(), InvokeSettingMember(GetSettingMember(obj, StringTable.GetString232()), StringTable.GetString34(), CultureInfo.InvariantCulture)));
                            exportController.Options.SetPort((int)(dynamic)InvokeSettingStatic(typeof(int), StringTable.GetString33(), InvokeSettingMember(GetSettingMember(obj, StringTable.GetString293()), StringTable.GetString34(), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                        }
                    }
                    catch
                    {
                    }
                    // Options reaches the panel even when the file had no server section, so the
                    // panel then receives the constructor defaults.
                    exportPanel.SetServerSettings(exportController.Options);
                    // Note the pairing: text3 goes to mi and text2 to mj. These string calls
                    // always run before the bool calls near the end of the method.
                    exportPanel.mi(text3);
                    exportPanel.mj(text2);
                    try
                    {
                        // The section is read only when this member, invoked on root with the
                        // section key as its argument, returns true.
                        if ((dynamic)InvokeSettingMember(root, StringTable.GetString31(), StringTable.GetString294()))
                        {
                            JObject jobject = (dynamic)GetSettingMember(root, StringTable.GetString294());
                            if (jobject.ContainsKey(StringTable.GetString251()))
                            {
                                // These two slider parses sit outside the inner try. If one
                                // throws, control jumps to the outer catch, which skips all
                                // toggles and SyncToggleStates. A null value falls back to a
                                // StringTable default string.
                                blurSettingsPage.YSlider.Value = double.Parse(jobject.GetValue(StringTable.GetString251())?.ToString(Formatting.None) ?? StringTable.GetString119(), CultureInfo.InvariantCulture);
                            }
                            if (jobject.ContainsKey(StringTable.GetString164()))
                            {
                                blurSettingsPage.XSlider.Value = int.Parse(jobject.GetValue(StringTable.GetString164())?.ToString() ?? StringTable.GetString295(), CultureInfo.InvariantCulture);
                            }
                            // A throw anywhere in this inner block, except in the Reverse and
                            // Strength parses that have their own try, skips the keys after it.
                            // SyncToggleStates still runs afterwards.
                            try
                            {
                                if (jobject.ContainsKey(StringTable.GetString296()))
                                {
                                    // A value that Convert.ToBoolean cannot parse throws here and
                                    // skips every key below, including Reverse and Strength.
                                    bool blurEnabled = Convert.ToBoolean(jobject.GetValue(StringTable.GetString296())?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture);
                                    exportController.Enabled = blurEnabled;
                                }
                                if (jobject.ContainsKey(StringTable.GetString297()))
                                {
                                    try
                                    {
                                        int reverseSetting = int.Parse(jobject.GetValue(StringTable.GetString297())?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture);
                                        // The mapping is inverted: a stored 0 sets Reverse to true and
                                        // any other integer sets it to false. A value that does
                                        // not parse leaves Reverse unchanged, and the following keys
                                        // are still read.
                                        if (reverseSetting == 0)
                                        {
                                            exportController.Reverse = true;
                                        }
                                        else
                                        {
                                            exportController.Reverse = false;
                                        }
                                    }
                                    catch
                                    {                                        
                                    }                                    
                                }
                                if (jobject.ContainsKey(StringTable.GetString298()))
                                {
                                    try
                                    {
                                        // An unparsable value leaves Strength unchanged, and
                                        // reading goes on with the next key.
                                        int strength = int.Parse(jobject.GetValue(StringTable.GetString298())?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture);
                                        exportController.Strength = strength;
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (jobject.ContainsKey(StringTable.GetString299()))
                                {
                                    // A value that is not a boolean throws here and skips the four
                                    // checkbox keys below.
                                    if (Convert.ToBoolean(jobject.GetValue(StringTable.GetString299())?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture))
                                    {
                                        exportController.ShowPreview = true;
                                    }
                                    else
                                    {
                                        exportController.ShowPreview = false;
                                    }
                                }
                                // halfChecked makes the two checkboxes exclusive. When the first key is
                                // true, the second key is never read, so only HalfToggle is checked.
                                bool halfChecked = false;
                                if (jobject.ContainsKey(StringTable.GetString300()))
                                {
                                    halfChecked = Convert.ToBoolean(jobject.GetValue(StringTable.GetString300())?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture);
                                    if (halfChecked)
                                    {
                                        // Only true is applied here and for QuarterToggle and
                                        // AdvancedCheckBox. A false or missing value leaves the checkbox as
                                        // it already was. The ShowPreview and FullToggle keys, by contrast,
                                        // are written in both directions.
                                        blurSettingsPage.HalfToggle.IsChecked = new bool?(true);
                                    }
                                }
                                if (!halfChecked && jobject.ContainsKey(StringTable.GetString186()))
                                {
                                    if (Convert.ToBoolean(jobject.GetValue(StringTable.GetString186())?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture))
                                    {
                                        blurSettingsPage.QuarterToggle.IsChecked = new bool?(true);
                                    }
                                }
                                if (jobject.ContainsKey(StringTable.GetString301()))
                                {
                                    if (Convert.ToBoolean(jobject.GetValue(StringTable.GetString301())?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture))
                                    {
                                        blurSettingsPage.FullToggle.IsChecked = new bool?(true);
                                    }
                                    else
                                    {
                                        blurSettingsPage.FullToggle.IsChecked = new bool?(false);
                                    }
                                }
                                if (jobject.ContainsKey(StringTable.GetString302()))
                                {
                                    // Only true is handled: the checkbox is checked and the
                                    // advanced panel shown. A false value never hides the panel
                                    // here.
                                    if (Convert.ToBoolean(jobject.GetValue(StringTable.GetString302())?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture))
                                    {
                                        blurSettingsPage.AdvancedCheckBox.IsChecked = new bool?(true);
                                        blurSettingsPage.AdvancedPanel.Visibility = Visibility.Visible;
                                    }
                                }
                            }
                            catch
                            {
                            }
                            // This runs after the toggles are set, even if the inner block threw.
                            // It is skipped only when the slider parses or the section lookup
                            // fail.
                            blurSettingsPage.SyncToggleStates();
                        }
                    }
                    catch
                    {
                    }
                    // These two flags sit outside any inner try. A missing member or a value that
                    // cannot convert to bool goes to the outermost catch. If the first flag fails,
                    // the second is skipped.
                    if ((dynamic)InvokeSettingMember(root, StringTable.GetString31(), StringTable.GetString303()))
                    {
                        bool flag3 = (dynamic)GetSettingMember(root, StringTable.GetString303());
                        // This is the bool overload of mi, called after the earlier string call.
                        exportPanel.mi(flag3);
                    }
                    if ((dynamic)InvokeSettingMember(root, StringTable.GetString31(), StringTable.GetString304()))
                    {
                        bool flag4 = (dynamic)GetSettingMember(root, StringTable.GetString304());
                        exportPanel.mj(flag4);
                    }
                }
            }
            catch (Exception)
            {
            }
            // This sits after the outermost catch, so it runs for a missing file, invalid JSON or
            // any failed group.
            SendExportState();
        }

        /// <summary>
        /// Performs target.name as a dynamic member get, with ExportControl as the binding context.
        /// A new call site is created on each call, so nothing is cached between lookups. The
        /// outcome for a missing name depends on the target's dynamic binding.
        /// </summary>
        private static object GetSettingMember(object target, string name)
        {
            CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(CSharpBinderFlags.None, name, typeof(ExportControl),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, target);
        }

        /// <summary>
        /// Performs target.name() as a dynamic call with no arguments and returns the result boxed
        /// as object.
        /// </summary>
        private static object InvokeSettingMember(object target, string name)
        {
            CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ExportControl),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, target);
        }

        /// <summary>
        /// Performs target.name(argument). The argument binds by its compile-time type TArgument,
        /// so passing a CultureInfo selects an overload that takes CultureInfo. Passing a string
        /// key selects a string overload.
        /// </summary>
        private static object InvokeSettingMember<TArgument>(object target, string name, TArgument argument)
        {
            CallSite<Func<CallSite, object, TArgument, object>> site = CallSite<Func<CallSite, object, TArgument, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ExportControl),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                    }));
            return site.Target(site, target, argument);
        }

        /// <summary>
        /// Performs a static call type.name(value). IsStaticType makes the binder treat the first
        /// argument as the type itself, not as a Type object. For example, typeof(Convert) with a
        /// method name calls that static method on Convert. The value binds by its run-time type.
        /// </summary>
        private static object InvokeSettingStatic(Type type, string name, object value)
        {
            CallSite<Func<CallSite, Type, object, object>> site = CallSite<Func<CallSite, Type, object, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ExportControl),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));
            return site.Target(site, type, value);
        }

        /// <summary>
        /// Works like the overload above, with a trailing culture argument bound as CultureInfo.
        /// This selects culture-aware static overloads such as the invariant-culture conversions
        /// used for the enabled and port settings.
        /// </summary>
        private static object InvokeSettingStatic(Type type, string name, object value, CultureInfo culture)
        {
            CallSite<Func<CallSite, Type, object, CultureInfo, object>> site = CallSite<Func<CallSite, Type, object, CultureInfo, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ExportControl),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                    }));
            return site.Target(site, type, value, culture);
        }
    }
}
