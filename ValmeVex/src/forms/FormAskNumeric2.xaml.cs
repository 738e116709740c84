/*
 * A modal prompt that asks for an integer and has an optional check box whose state the caller
 * reads back. The constructors set the title, the label and the default number. On OK the text
 * must be non-blank and must pass the caller's checkText handler. A non-empty reply from that
 * handler is shown as a message and the dialog stays open. After a true DialogResult the caller
 * reads Number and CorrPass.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ValmeVex.forms
{
    /// <summary>
    /// Логика взаимодействия для FormAskNumeric2.xaml
    /// </summary>
    public partial class FormAskNumeric2 : Window
    {
        public FormAskNumeric2()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textBox1.Focus();
        }

        /// <summary>
        /// This chains through the parameterless constructor, so the XAML controls exist before the
        /// title and default text are set. The three-argument constructor chains through this one
        /// in turn.
        /// </summary>
        public FormAskNumeric2(string title = "Введите число", int defNum = 10) : this()
        {
            Title = title;
            textBox1.Text = defNum.ToString();
            // With this handler attached, the default number is fully selected when Window_Loaded
            // focuses the box, so typing replaces it instead of appending.
            textBox1.GotFocus += textBox1_GotFocus;
        }

        public FormAskNumeric2(string title = "Введите число", string lbl = "Введите число", int defNum = 10) : this(title, defNum)
        {
            label1.Content = lbl;

        }

        private void textBox1_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
        }

        /// <summary>
        /// Parses the trimmed text on every read. It is meant to be read after the dialog has
        /// closed with true, because OK only requires non-blank text that the checkText handler
        /// accepted.
        /// </summary>
        public int Number
        {
            get { return int.Parse(textBox1.Text.Trim()); }

        }

        /// <summary>
        /// The caller's validator. It receives the raw, untrimmed text and returns either a message
        /// to show or null or whitespace to accept the input.
        /// </summary>
        public event Func<string, string> checkText;


        private void PanelOkCancel_OnOkClick(object obj)
        {
            // Blank or whitespace-only input keeps the dialog open and shows no message.
            if (textBox1.Text.Trim().Length == 0)
            {
                return;
            }

            var resCheck = checkText(textBox1.Text);
            if (!String.IsNullOrWhiteSpace(resCheck))
            {
                MessageBox.Show(resCheck, "Сообщение");
                return;
            }
            DialogResult = true;
        }

        public void setMaxLength(int x)
        {
            textBox1.MaxLength = x;
        }

        /// <summary>
        /// An unchecked box and an indeterminate box both read as false.
        /// </summary>
        public bool CorrPass
        {
            get
            {
                return cbPassCorr.IsChecked.GetValueOrDefault();
            }
        }

        internal void setChecked(bool is_checked)
        {
            cbPassCorr.IsChecked = is_checked;
        }
    }
}
