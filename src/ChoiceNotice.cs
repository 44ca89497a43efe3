using System;
using System.Windows.Forms;

// PLACEHOLDER (skeleton): replaced by the real implementation.
sealed class ChoiceNotice : Form
{
    internal ChoiceNotice(string caption, string text, string accept, string decline, bool closeAfterDelay, Action action) { Text = caption; }
}
