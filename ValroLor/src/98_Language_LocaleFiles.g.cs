using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Bundled additional interface languages. English remains the fallback.
    /// </summary>
    internal static class AdditionalUiLanguages
    {
        private const int index_en=0;
        private const int index_ar_dz=5;
        private const int index_ar_ma=6;

        private static readonly Lazy<Dictionary<string,string[]>> translations=
            new Lazy<Dictionary<string,string[]>>(Read);

        private static Dictionary<string,string[]> Read()
        {
            var result=new Dictionary<string,string[]>(StringComparer.Ordinal);
            using(Stream stream=typeof(AdditionalUiLanguages).Assembly.GetManifestResourceStream("ValroLor.AdditionalUiLanguages"))
            {
                if(stream==null) return result;
                using(var reader=new StreamReader(stream,new UTF8Encoding(false,true)))
                {
                    string line;
                    while((line=reader.ReadLine())!=null)
                    {
                        if(line.Length==0) continue;
                        string[] fields=line.Split('\t');
                        if(fields.Length!=3) throw new InvalidDataException("Invalid interface translation row.");
                        result.Add(Unescape(fields[0]),new string[]{Unescape(fields[1]),Unescape(fields[2])});
                    }
                }
            }
            return result;
        }

        private static string Unescape(string value)
        {
            if(value.IndexOf('\\')<0) return value;
            var result=new StringBuilder(value.Length);
            for(int index=0;index<value.Length;index++)
            {
                char character=value[index];
                if(character!='\\') { result.Append(character); continue; }
                if(++index==value.Length) throw new InvalidDataException("Invalid interface translation escape.");
                switch(value[index])
                {
                case 'n': result.Append('\n'); break;
                case 'r': result.Append('\r'); break;
                case 't': result.Append('\t'); break;
                case 's': result.Append(' '); break;
                case '\\': result.Append('\\'); break;
                default: throw new InvalidDataException("Invalid interface translation escape.");
                }
            }
            return result.ToString();
        }

        internal static bool Extended(int index)
        {
            return index==index_ar_dz || index==index_ar_ma;
        }

        internal static string Translate(string english,int index)
        {
            string[] values;
            return string.IsNullOrEmpty(english) || !Extended(index) ||
                !translations.Value.TryGetValue(english,out values)?english:values[index-index_ar_dz];
        }

        internal static string Select(string[] values,int index)
        {
            if(values==null || values.Length==0) return "";
            return Extended(index)? Translate(values[0],index):
                values[index>=0 && index<values.Length?index:index_en];
        }

        private static bool Mirrors(Control control)
        {
            var form=control as Form;
            if(form!=null) return form.RightToLeftLayout;
            var tabs=control as TabControl;
            if(tabs!=null) return tabs.RightToLeftLayout;
            var list=control as ListView;
            if(list!=null) return list.RightToLeftLayout;
            var tree=control as TreeView;
            if(tree!=null) return tree.RightToLeftLayout;
            var picker=control as DateTimePicker;
            return picker!=null && picker.RightToLeftLayout;
        }

        private static void Mirror(Control control,bool value)
        {
            var form=control as Form;
            if(form!=null) form.RightToLeftLayout=value;
            var tabs=control as TabControl;
            if(tabs!=null) tabs.RightToLeftLayout=value;
            var list=control as ListView;
            if(list!=null) list.RightToLeftLayout=value;
            var tree=control as TreeView;
            if(tree!=null) tree.RightToLeftLayout=value;
            var picker=control as DateTimePicker;
            if(picker!=null) picker.RightToLeftLayout=value;
        }

        internal static void ApplyDirection(Control control)
        {
            if(control==null || control.IsDisposed) return;
            var form=control as Form;
            bool licenseText=control is TextBox &&
                (control.Name=="licenseKey" || control.Name=="licenseKeyMasked" || control.Name=="trialEmail");
            bool owns=form!=null || control is TabControl || control is ListView ||
                control is TreeView || control is DateTimePicker || licenseText;
            if(!owns) return;

            if(L.Cur==index_ar_ma)
            {
                Direction previous;
                if(previousDirections.TryGetValue(control,out previous)) return;
                PropertyDescriptor descriptor=TypeDescriptor.GetProperties(control)["RightToLeft"];
                previous=new Direction {
                    Original=descriptor.ShouldSerializeValue(control)?control.RightToLeft:RightToLeft.Inherit,
                    Mirrored=Mirrors(control)
                };
                previousDirections.Add(control,previous);
                if(form!=null) form.RightToLeft=RightToLeft.Yes;
                if(licenseText) control.RightToLeft=RightToLeft.No;
                Mirror(control,true);
                return;
            }

            Direction old;
            if(previousDirections.TryGetValue(control,out old))
            {
                previousDirections.Remove(control);
                Mirror(control,old.Mirrored);
                if(form!=null || licenseText) control.RightToLeft=old.Original;
            }
        }

        internal static void ApplyWindow(Control root)
        {
            ApplyDirection(root);
            foreach(Control child in root.Controls) ApplyWindow(child);
        }

        private sealed class Direction
        {
            internal RightToLeft Original;
            internal bool Mirrored;
        }

        private static readonly ConditionalWeakTable<Control,Direction> previousDirections=
            new ConditionalWeakTable<Control,Direction>();
    }

}
