// Stands in for Outlook's window: the add-in's ribbon buttons (Compose and Explorer rows) and a
// compose area bound to the application's mail being composed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;

namespace OutlookHost
{
    public class OutlookWindow : Form, IRibbonUI
    {
        private readonly object ribbon;
        private readonly List<KeyValuePair<Button, XElement>> ribbonButtons = new List<KeyValuePair<Button, XElement>>();
        private readonly ToolTip toolTip = new ToolTip();
        private readonly TextBox toBox = new TextBox { Name = "toBox" };
        private readonly TextBox ccBox = new TextBox { Name = "ccBox" };
        private readonly TextBox bccBox = new TextBox { Name = "bccBox" };
        private readonly TextBox subjectBox = new TextBox { Name = "subjectBox" };
        private readonly TextBox bodyBox = new TextBox { Name = "bodyBox", Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly Button attachFileButton = new Button { Name = "attachFileButton", Text = "Attach File", AutoSize = true };
        private readonly ListBox attachmentList = new ListBox { Name = "attachmentList", Height = 60, Dock = DockStyle.Fill };
        private MailItem mail;
        private bool typing;
        private bool showing;

        public OutlookWindow(Microsoft.Office.Interop.Outlook.Application app, object ribbon, string composeXml, string explorerXml)
        {
            App = app;
            this.ribbon = ribbon;
            Text = "Outlook";
            Size = new Size(900, 600);

            FlowLayoutPanel ribbonPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            ribbonPanel.Controls.Add(RibbonRow("Compose", composeXml));
            ribbonPanel.Controls.Add(RibbonRow("Explorer", explorerXml));

            TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddField(fields, "To", toBox);
            AddField(fields, "Cc", ccBox);
            AddField(fields, "Bcc", bccBox);
            AddField(fields, "Subject", subjectBox);
            fields.Controls.Add(attachFileButton);
            fields.Controls.Add(attachmentList);

            Controls.Add(bodyBox);
            Controls.Add(fields);
            Controls.Add(ribbonPanel);

            toBox.TextChanged += (s, e) => Push(() => mail.To = toBox.Text);
            ccBox.TextChanged += (s, e) => Push(() => mail.CC = ccBox.Text);
            bccBox.TextChanged += (s, e) => Push(() => mail.BCC = bccBox.Text);
            subjectBox.TextChanged += (s, e) => Push(() => mail.Subject = subjectBox.Text);
            bodyBox.TextChanged += (s, e) => Push(() => mail.Body = bodyBox.Text);
            attachFileButton.Click += AttachFile;

            app.ComposeItemChanged += Bind;
            Bind((MailItem)app.ActiveInspector().CurrentItem);
        }

        public Microsoft.Office.Interop.Outlook.Application App { get; }

        /// <summary>
        /// Re-reads the label, image and visibility of the control with this id.
        /// </summary>
        public void InvalidateControl(string ControlID)
        {
            // Office's InvalidateControl also asks again for callbacks such as getEnabled and
            // getScreentip. This stub never calls those and only refreshes the label, image,
            // visibility and supertip.
            foreach (KeyValuePair<Button, XElement> pair in ribbonButtons.Where(p => p.Key.Name == ControlID))
            {
                ShowControl(pair.Key, pair.Value);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            App.ComposeItemChanged -= Bind;
            base.OnFormClosed(e);
        }

        private FlowLayoutPanel RibbonRow(string title, string xml)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.Add(new Label { Text = title, AutoSize = true, Anchor = AnchorStyles.Left });
            if (String.IsNullOrEmpty(xml))
            {
                return row;
            }
            XElement customUI = XElement.Parse(xml);
            string onLoad = (string)customUI.Attribute("onLoad");
            if (onLoad != null)
            {
                Call(onLoad, this);
            }
            // Only button elements become controls here, found at any depth under customUI.
            // Outlook also renders other controls, such as toggle buttons, menus and galleries,
            // which this stub leaves out.
            foreach (XElement element in customUI.Descendants(customUI.Name.Namespace + "button"))
            {
                Button button = new Button { Name = (string)element.Attribute("id"), AutoSize = true, TextImageRelation = TextImageRelation.ImageAboveText };
                string onAction = (string)element.Attribute("onAction");
                if (onAction != null)
                {
                    button.Click += (s, e) => Call(onAction, new RibbonControl(button.Name));
                }
                ribbonButtons.Add(new KeyValuePair<Button, XElement>(button, element));
                ShowControl(button, element);
                row.Controls.Add(button);
            }
            return row;
        }

        private void ShowControl(Button button, XElement element)
        {
            RibbonControl control = new RibbonControl(button.Name);
            button.Text = (string)element.Attribute("label") ?? Callback(element, "getLabel", control) as string ?? "";
            Image image = Callback(element, "getImage", control) as Image;
            // Every image is scaled to 32 by 32 and drawn above the label, whatever the element's
            // size attribute says. Outlook draws buttons of the default normal size at 16 by 16.
            button.Image = image == null ? null : new Bitmap(image, 32, 32);
            button.Visible = !(Callback(element, "getVisible", control) is bool visible) || visible;
            toolTip.SetToolTip(button, (string)element.Attribute("supertip") ?? Callback(element, "getSupertip", control) as string);
        }

        private object Callback(XElement element, string attribute, RibbonControl control)
        {
            string name = (string)element.Attribute(attribute);
            return name == null ? null : Call(name, control);
        }

        /// <summary>
        /// Calls a ribbon callback by name; an exception it throws, also later in an async
        /// callback, is reported the way Outlook does.
        /// </summary>
        private object Call(string callback, object argument)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new ReportingContext(this, callback));
            try
            {
                MethodInfo method = ribbon.GetType().GetMethod(callback, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    ?? throw new MissingMethodException(ribbon.GetType().Name, callback);
                return method.Invoke(ribbon, new[] { argument });
            }
            catch (Exception e)
            {
                Report(callback, e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                return null;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private static void Report(string callback, Exception e)
        {
            Console.WriteLine("Add-in error in " + callback + ": " + e);
        }

        /// <summary>
        /// Runs the continuations of one async callback on the window's thread and reports an
        /// exception they throw, which Mono's own context would drop silently.
        /// </summary>
        private class ReportingContext : SynchronizationContext
        {
            private readonly Control window;
            private readonly string callback;

            public ReportingContext(Control window, string callback)
            {
                this.window = window;
                this.callback = callback;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                window.BeginInvoke((Action)(() =>
                {
                    SynchronizationContext previous = Current;
                    SetSynchronizationContext(this);
                    try
                    {
                        d(state);
                    }
                    catch (Exception e)
                    {
                        Report(callback, e);
                    }
                    finally
                    {
                        SetSynchronizationContext(previous);
                    }
                }));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        private static void AddField(TableLayoutPanel fields, string label, TextBox box)
        {
            box.Dock = DockStyle.Fill;
            fields.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            fields.Controls.Add(box);
        }

        private void Bind(MailItem item)
        {
            if (mail != null)
            {
                mail.Changed -= ShowMail;
            }
            mail = item;
            mail.Changed += ShowMail;
            ShowMail();
        }

        /// <summary>
        /// Passes the user's typing to the mail without echoing it back into the boxes.
        /// </summary>
        private void Push(Action change)
        {
            if (showing)
            {
                return;
            }
            typing = true;
            change();
            typing = false;
        }

        private void ShowMail()
        {
            if (typing)
            {
                return;
            }
            showing = true;
            toBox.Text = mail.To;
            ccBox.Text = mail.CC;
            bccBox.Text = mail.BCC;
            subjectBox.Text = mail.Subject;
            bodyBox.Text = mail.Body;
            attachmentList.Items.Clear();
            foreach (Attachment attachment in mail.Attachments)
            {
                attachmentList.Items.Add(attachment.FileName);
            }
            showing = false;
        }

        private void AttachFile(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    foreach (string path in dialog.FileNames)
                    {
                        mail.Attachments.Add(path);
                    }
                }
            }
        }

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id)
            {
                Id = id;
            }

            public string Id { get; }
        }
    }
}
