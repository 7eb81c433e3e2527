/*
 * Bundles a WPF Brush with a file string and an assembly path. If no file is given and the brush
 * is an ImageBrush whose source is a BitmapImage with an absolute UriSource, that URI's
 * AbsoluteUri is stored as the file instead.
 */
using System;
using System.Windows.Media;
using Microsoft.CSharp;

namespace RalraDor
{

    public class DTOBrush
    {
        public Brush brush;
        public string ifile;
        public string iasmpath = "";
        public DTOBrush(Brush br, string fl = "", string AssemblyPath = "")
        {
            brush = br;
            // A relative or null UriSource leaves fl as passed.
            if (String.IsNullOrWhiteSpace(fl) && br is ImageBrush && ((ImageBrush)br).ImageSource != null && ((ImageBrush)br).ImageSource is System.Windows.Media.Imaging.BitmapImage)
            {
                if (((System.Windows.Media.Imaging.BitmapImage)((ImageBrush)br).ImageSource).UriSource?.IsAbsoluteUri == true)
                {
                    fl = ((System.Windows.Media.Imaging.BitmapImage)((ImageBrush)br).ImageSource).UriSource.AbsoluteUri;
                }
            }
            ifile = fl;
            iasmpath = AssemblyPath;
        }
    }

}
