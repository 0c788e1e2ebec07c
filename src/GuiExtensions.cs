/*
 * Extension helpers for Windows Forms and IP addresses. Two of them write to a text box by routing
 * the update onto the control's thread. One computes an order-independent XOR checksum over
 * selected data-bound grid rows, and one orders IP addresses byte by byte.
 */
using System;
using System.Net;
using System.Windows.Forms;

public static class GuiExtensions
{
    #region methods
    /// <summary>
    /// Safe cross thread text box set function
    /// </summary>
    public static void SetTextSafely(this TextBox textBox, string text)
    {
        // Nothing happens before the handle exists; otherwise Invoke runs the assignment
        // synchronously on the UI thread, even when the caller is already on it.
        if (textBox.IsHandleCreated)
        {
            textBox.Invoke((Action)delegate()
            {
                textBox.Text = text;
            });
        }
    }

    /// <summary>
    /// Safe cross thread text box append function
    /// </summary>
    public static void AppendTextWithLock(this TextBox textBox, string text)
    {
        if (textBox.IsHandleCreated)
        {
            if (textBox.InvokeRequired)
            {
                textBox.Invoke((Action)delegate()
                {
                    textBox.AppendText(text);
                });
            }
            else
            {
                // When called on the UI thread, the append runs in place under a lock on the text
                // box itself.
                lock (textBox)
                {
                    textBox.AppendText(text);
                }
            }
        }
    }

    /// <summary>
    /// XOR makes the result independent of row order; rows whose bound item is null are skipped,
    /// and an empty selection gives 0.
    /// </summary>
    public static int RowsChecksum(this DataGridViewSelectedRowCollection rows)
    {
        var checksum = 0;
        foreach (DataGridViewRow row in rows)
        {
            var view = (System.Data.DataRowView)row.DataBoundItem;
            if (view != null)
            {
                checksum ^= view.Row.GetHashCode();
            }
        }
        return checksum;
    }

    public static int CompareAddresses(this IPAddress first, IPAddress second)
    {
        if (first.Equals(second))
        {
            return 0;
        }
        else
        {
            byte[] firstBytes = first.GetAddressBytes();
            byte[] secondBytes = second.GetAddressBytes();
            // Addresses of different lengths order by byte count first, so an IPv4 address (4
            // bytes) against an IPv6 one (16) returns -12; equal lengths compare byte by byte and
            // return the first difference.
            if (firstBytes.Length != secondBytes.Length)
            {
                return firstBytes.Length - secondBytes.Length;
            }
            for (int index = 0; index < firstBytes.Length && index < secondBytes.Length; index++)
            {
                if (firstBytes[index] != secondBytes[index])
                {
                    return firstBytes[index] - secondBytes[index];
                }
            }
            return 0;
        }
    }
    #endregion
}
