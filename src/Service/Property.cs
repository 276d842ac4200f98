/*
 * Ties one settings widget to its screen, sub-group, name and type string, and enables an Apply
 * button once the user edits the widget. The constructor wires handlers only when a button is
 * given, choosing them by the widget's exact runtime type. TextBox input, CheckBox clicks and
 * Slider mouse-up enable the button directly. For Slider and ComboBox, a preview key or mouse
 * event first marks user interaction, and the following value or selection change enables the
 * button.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Service
{
    public class Property
    {
        private String mScreen;
        private String mSub;
        private String mName;
        private String mType;
        private Control mWidget;
        private Button mApplyButton;

        /// <summary>
        /// Set by preview key and mouse events and consumed by the next ValueChanged or
        /// SelectionChanged, so changes made by code alone do not enable Apply.
        /// </summary>
        private bool mUserInteraction = false;

        private void Property_ValueChanged(object sender, RoutedPropertyChangedEventArgs<Double> e)
        {
            if(mUserInteraction)
                mApplyButton.IsEnabled = true;
            // Cleared after every change: a key press followed by one change enables the button,
            // and a later change made by code finds the flag false.
            mUserInteraction = false;
        }

        private void Property_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mUserInteraction)
                mApplyButton.IsEnabled = true;
            mUserInteraction = false;
        }

        private void Property_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            mUserInteraction = true;
        }

        private void Property_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            mUserInteraction = true;
        }

        private void Property_Click(object sender, RoutedEventArgs e)
        {
            mApplyButton.IsEnabled = true;
        }

        private void Property_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            mApplyButton.IsEnabled = true;
        }

        private void Property_MouseUp(object sender, MouseButtonEventArgs e)
        {
            mApplyButton.IsEnabled = true;
        }

        public Property(String screen, String sub, String name, String type, Control widget, Button button)
        {
            mScreen = screen;
            mSub = sub;
            mName = name;
            mType = type;
            mWidget = widget;
            mApplyButton = button;
            if (button != null)
            {
                // Exact type comparison, so subclasses of these controls and any other widget type
                // get no handlers, and their edits never enable Apply.
                if (widget.GetType() == typeof(TextBox))
                    ((TextBox)widget).PreviewTextInput += Property_PreviewTextInput;
                else if (widget.GetType() == typeof(CheckBox))
                    ((CheckBox)widget).Click += Property_Click;
                else if (widget.GetType() == typeof(Slider))
                {
                    ((Slider)widget).ValueChanged += Property_ValueChanged;
                    ((Slider)widget).PreviewMouseDown += Property_PreviewMouseDown;
                    ((Slider)widget).PreviewKeyDown += Property_PreviewKeyDown;
                    ((Slider)widget).MouseUp += Property_MouseUp;
                }
                else if (widget.GetType() == typeof(ComboBox))
                {
                    ((ComboBox)widget).SelectionChanged += Property_SelectionChanged;
                    ((ComboBox)widget).PreviewMouseDown += Property_PreviewMouseDown;
                    ((ComboBox)widget).PreviewKeyDown += Property_PreviewKeyDown;
                }
            }
        }

        /// <summary>
        /// For example, sub "video" and name "zoom" give "video.zoom".
        /// </summary>
        public String getSubAndName()
        {
            return mSub + "." + mName;
        }

        public String getScreen()
        {
            return mScreen;
        }

        public Control getObject()
        {
            return mWidget;
        }

        public String getType()
        {
            return mType;
        }
    }
}
