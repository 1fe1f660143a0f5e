/*
 * Pairs a display text with a WPF style meant for the module's image.
 */
using System;
using System.Windows;

namespace MultiMediaCenter
{
    public class MmcModule
    {
        public Style ImageStyle { get; set; }
        public String Text { get; set; }
    }
}
