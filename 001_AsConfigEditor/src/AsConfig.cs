/*
 * Stores a settings object of type T in one of two forms. The first is an XML file with a
 * companion .xsd schema, in which each class, list, enum or colour in T's object graph becomes a
 * DataSet table. The second is a binary file whose readable types a binder limits. LoadConfig
 * reads the file, or creates it, and rebuilds the object by reflection, decrypting the string
 * properties named through EcnryptProperties. ShowEditor opens a modal WinForms dialog, either a
 * PropertyGrid over the object or generated fields per table, and on Save writes changes back to
 * the tables and files. Non-fatal problems are collected in ErrorLog instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;

namespace AsConfigEditor
{
    /// <summary>
    /// Holds one configuration of type T, which needs a public parameterless constructor because
    /// LoadConfig calls Activator.CreateInstance&lt;T&gt;. The intended order is to call
    /// EcnryptProperties and set ShowPasswordText and UIType, then LoadConfig, then ShowEditor. The
    /// instance owns the DataSet and the edit form, and Dispose releases both.
    /// </summary>
    public sealed class AsConfig<T> : IDisposable
    {
        #region -== Private Members ==-

        #region Base
        /// <summary>
        /// Property names whose values are stored encrypted. Property names double as DataSet
        /// column names. Matching is by name alone, so a name listed here applies at every nesting
        /// level of T.
        /// </summary>
        private List<string> _EncryptFields = new List<string>();
        /// <summary>
        /// Collects non-fatal problems from loading and saving instead of throwing them. It is
        /// cleared only by LoadConfig(string, bool), so messages from later saves build up until
        /// the next such load.
        /// </summary>
        private List<string> _ErrorList = new List<string>();
        private string _Filename = null;
        /// <summary>
        /// Key passed to CryptorEngine for every encrypt and decrypt. EcnryptProperties replaces
        /// it, and a file has to be read with the same key it was written with.
        /// </summary>
        private string _EncryptPassword = "Password00";
        /// <summary>
        /// The rebuilt object that Configuration returns. The PropertyGrid editor changes it in
        /// place.
        /// </summary>
        private object _ConfigObject = null;
        private Form _EditForm = null;
        /// <summary>
        /// Holds one table per class, list, enum or colour in T's graph. Scalar values sit in row 0
        /// of their table, and list items take one row each.
        /// </summary>
        private DataSet _Config = null;
        /// <summary>
        /// Set by each LoadConfig(string, bool) call. It decides whether SaveChanges writes XML or
        /// the binary file.
        /// </summary>
        private bool _IsBinarySerialized = false;
        /// <summary>
        /// Set when CreateConfig writes a fresh file, so that the next ShowEditor saves even if the
        /// dialog is cancelled.
        /// </summary>
        private bool _IsNewCreated = false;
        #endregion

        #region GUI builder
        /// <summary>
        /// Set by FillObject to the root type being loaded.
        /// </summary>
        Type parentType = null;
        #endregion

        #endregion
        #region -== Constructor ==-

        /// <summary>
        /// Defaults to the PropertyGrid editor with encrypted properties masked.
        /// </summary>
        public AsConfig()
        {
            ShowPasswordText = false;
            UIType = AsConfigEditorType.System;

        }
        #endregion
        #region -== GUI Functions ==-

        /// <summary>
        /// Grows the form while fields are laid out. maxY is the bottom of the next row. When it
        /// passes the screen's working-area height minus 200, layout restarts at y = 5 in a new
        /// column, the form is widened to maxX, and RowLimit (the caller's column count) goes up by
        /// one. For a 429-wide form and a field at Left 157, Width 250, maxX is 429 + 157 + 250 +
        /// 10 = 846. Separately, once the row's top reaches ContainerHeight, the form grows by one
        /// field height plus 10.
        /// </summary>
        private void CheckFormResize(ref int ctrlY, ref int ctrlX, Form frm, int ContainerHeight, Control ctrlEdit, ref int RowLimit)
        {
            int maxY = ctrlY
                + ctrlEdit.Height + 10; //new row

            int maxYWithContainer = frm.Height
                + ctrlEdit.Height + 10;

            int maxX = frm.Width
                + ctrlEdit.Left
                + ctrlEdit.Width
                + 10;

            if (maxY > Screen.PrimaryScreen.WorkingArea.Height - 200)
            {
                ctrlY = 5;
                RowLimit++;
                frm.Width = maxX;
                ctrlX = ctrlEdit.Left
                    + ctrlEdit.Width
                    + 2;
            }

            if (maxY - ctrlEdit.Height >= ContainerHeight)
            {
                frm.Height = maxYWithContainer;
            }

        }

        /// <summary>
        /// Maps a value type to its editor. int gets a NumericUpDown spanning the whole int range,
        /// DateTime a date picker and bool a check box. Every other type, decimal and enums
        /// included, gets a TextBox, masked with '*' when ColName is one of the encrypted fields.
        /// </summary>
        private Control CreateEditControl(Type typ, string ColName)
        {
            Control ctl = null;
            if (typ == typeof(int))
                ctl = new NumericUpDown { Minimum = int.MinValue, Maximum = int.MaxValue };

            else if (typ == typeof(DateTime))
                ctl = new DateTimePicker();

            else if (typ == typeof(bool))
                ctl = new CheckBox();

            else
            {
                ctl = new TextBox();

                if (_EncryptFields.IndexOf(ColName) > -1)
                    (ctl as TextBox).PasswordChar = '*';
            }
            return ctl;
        }

        /// <summary>
        /// Returns the last TabControl among ctl's direct children, or null when there is none.
        /// Deeper descendants are not searched.
        /// </summary>
        private TabControl FindPageControl(Control ctl)
        {
            TabControl tct = null;
            foreach (Control ctl1 in ctl.Controls)
            {
                if (ctl1 is TabControl)
                    tct = ctl1 as TabControl;

            }
            return tct;
        }

        /// <summary>
        /// Builds a tab page of label-and-editor pairs for objType's public properties and returns
        /// the panel that holds them. Each field sits on its own row, with a 150-wide label column
        /// and a 250-wide editor column. Each editor is named "ctl" plus the property name and
        /// tagged with that name, which is how PopulateData and SaveChanges identify it.
        /// </summary>
        private Panel CreateControls(Form parentForm, int ContainerHeight, Type objType)
        {
            //add controls
            int ctrlX = 5;
            int ctrlY = 10;
            int rowLimit = 0;
            int MaxCols = 1;
            int ctrlLabelWidth = 150;
            int ctrlEditWidth = 250;

            int fixedwidth = ctrlX
                    + 2
                    + ctrlLabelWidth
                    + 2
                    + ctrlEditWidth + 20;

            // With MaxCols at 1 the form width is 5 + 2 + 150 + 2 + 250 + 20 = 429 pixels.
            parentForm.Width = fixedwidth * MaxCols;

            TabControl tctCtrl = new TabControl();
            PropertyInfo[] props = objType.GetProperties();

            //create tab
            TabPage pg = new TabPage();
            pg.Text = objType.Name;
            tctCtrl.TabPages.Add(pg);

            Panel pnl = new Panel
            {
                Top = 0,
                Dock = DockStyle.Fill,
                Name = "pnlControls" + objType.Name
            };

            pg.Controls.Add(pnl);

            foreach (PropertyInfo prop in props)
            {
                Label ctrlLabel = null;
                Control ctrlEdit = CreateEditControl(prop.PropertyType, prop.Name);
                ctrlEdit.Name = "ctl" + prop.Name;
                //create control for each property
                TypeCode typCode = Type.GetTypeCode(prop.PropertyType);
                // Class-typed properties get no field of their own. They are built recursively
                // into a separate panel. FindPageControl looks for a TabControl already on this
                // page, and a new one docked at the bottom is added when none exists.
                if (typCode == TypeCode.Object)
                {
                    Panel pnlC = CreateControls(parentForm, ContainerHeight, prop.PropertyType);
                    TabControl tabPages = FindPageControl(pg);
                    if (tabPages == null)
                    {
                        TabControl tbc = new TabControl()
                        {
                            Dock = DockStyle.Bottom
                        };
                        tabPages = tbc;
                        pg.Controls.Add(tabPages);
                    }
                    else
                    {
                        // When a TabControl is already present, the nested panel goes into a new
                        // tab titled with the property name.
                        TabPage tpg = new TabPage(prop.Name);
                        tabPages.TabPages.Add(tpg);
                        tpg.Controls.Add(pnlC);
                    }


                }
                else
                {
                    // Check boxes get no label, so their editor starts at ctrlX instead of 2
                    // pixels right of a 150-wide label.
                    if (!(ctrlEdit is CheckBox))
                    {
                        ctrlLabel = new Label
                        {
                            Name = "lbl" + prop.Name,
                            Text = prop.Name,
                            Top = ctrlY,
                            Left = ctrlX,
                            Width = ctrlLabelWidth,
                            AutoSize = false
                        };

                    }

                    if (ctrlLabel != null)
                    {
                        pnl.Controls.Add(ctrlLabel);
                    }

                    pnl.Controls.Add(ctrlEdit);

                    if (ctrlLabel != null)
                    {
                        ctrlEdit.Left = ctrlLabel.Left + ctrlLabel.Width + 2;
                    }
                    else
                    {
                        ctrlEdit.Left = ctrlX;
                    }

                    ctrlEdit.Top = ctrlY;
                    ctrlEdit.Width = ctrlEditWidth;
                    ctrlEdit.Tag = prop.Name;

                    // rowLimit counts the fields placed so far. Once it reaches MaxCols, the next
                    // field drops by the editor height plus 3 and returns to x = 5. With MaxCols
                    // at 1, every field gets its own row.
                    rowLimit += 1;
                    ctrlX = ctrlEdit.Left
                        + ctrlEdit.Width
                        + 2;

                    if (rowLimit >= MaxCols)
                    {
                        ctrlY += ctrlEdit.Height + 3;
                        ctrlX = 5;
                    }


                }

                // Runs for every property, nested ones included, and may widen or lengthen
                // parentForm.
                CheckFormResize(ref ctrlY, ref ctrlX, parentForm, ContainerHeight, ctrlEdit, ref MaxCols);
            }
            return pnl;
        }

        /// <summary>
        /// Copies row 0 of every table into the control named "ctl" plus the column caption,
        /// searching all descendants of editForm. DBNull values are skipped. A value that will not
        /// cast to the control's type is swallowed and leaves the control unchanged.
        /// </summary>
        private void PopulateData(DataSet dsConfig, Form editForm)
        {

            foreach (DataTable tbl in dsConfig.Tables)
            {
                foreach (DataColumn col in tbl.Columns)
                {
                    Control[] ctlFnd = editForm.Controls.Find("ctl" + col.Caption, true);
                    if (ctlFnd != null)
                    {
                        if (ctlFnd.Length > 0)
                        {
                            if (tbl.Rows[0][col].GetType() != typeof(DBNull))
                            {
                                try
                                {
                                    if (ctlFnd[0] is NumericUpDown)
                                    {
                                        (ctlFnd[0] as NumericUpDown).Value = (decimal)tbl.Rows[0][col];
                                    }
                                    else if (ctlFnd[0] is DateTimePicker)
                                    {
                                        (ctlFnd[0] as DateTimePicker).Value = (DateTime)tbl.Rows[0][col];
                                    }
                                    else if (ctlFnd[0] is CheckBox)
                                    {
                                        (ctlFnd[0] as CheckBox).Checked = (bool)tbl.Rows[0][col];
                                    }
                                    else
                                    {
                                        ctlFnd[0].Text = tbl.Rows[0][col].ToString();

                                    }
                                } catch { }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Builds the modal dialog: a filling panel for the editor and a 30-pixel bottom strip with
        /// Save (DialogResult.OK) and Cancel (DialogResult.Cancel), so ShowDialog returns whichever
        /// was clicked. UserFriendly gets one tab per table in _Config, with generated fields. Any
        /// other editor type gets a PropertyGrid bound to Configuration.
        /// </summary>
        private Form CreateEditForm(DataSet dsConfig, AsConfigEditorType editorType)
        {
            Form cfgForm = new Form();
            cfgForm.Name = "EditForm";
            cfgForm.Text = "Config";
            cfgForm.Width = 600;
            cfgForm.Height = 400;
            cfgForm.FormBorderStyle = FormBorderStyle.FixedDialog;

            Panel pnlMain = new Panel();
            pnlMain.Name = "pnlMain";
            pnlMain.Dock = DockStyle.Fill;

            Panel pnlBottom = new Panel
            {
                Name = "pnlBottom",
                Height = 30,
                Dock = DockStyle.Bottom
            };

            cfgForm.StartPosition = FormStartPosition.CenterScreen;
            cfgForm.MaximizeBox = false;
            cfgForm.MinimizeBox = false;


            // WinForms docks controls from the back of the z-order forward. pnlBottom, added after
            // pnlMain, therefore takes the bottom edge first, and pnlMain fills the rest.
            cfgForm.Controls.AddRange(new Panel[] { pnlMain, pnlBottom });

            //create buttons
            Button btnCancel = new Button();
            btnCancel.Name = "btnCancel";
            btnCancel.Width = 75;
            btnCancel.Height = 23;
            btnCancel.Text = "&Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Top = 3;
            // At the starting width of 600, Cancel lands at 600 - 75 - 20 = 505 and Save at 505 -
            // 75 - 5 = 425. Both are anchored bottom-right, so they keep their gap to the strip's
            // right edge when the form is resized later.
            btnCancel.Left = cfgForm.Width
                - btnCancel.Width
                - 20;

            btnCancel.Anchor = AnchorStyles.Bottom
                | AnchorStyles.Right;

            Button btnSave = new Button();
            btnSave.Name = "btnOK";
            btnSave.Width = 75;
            btnSave.Height = 23;
            btnSave.Text = "&Save";
            btnSave.DialogResult = DialogResult.OK;
            btnSave.Top = 3;
            btnSave.Left = btnCancel.Left
                - btnSave.Width - 5;

            btnSave.Anchor = AnchorStyles.Bottom
                | AnchorStyles.Right;

            pnlBottom.Controls.AddRange(new Button[] { btnSave, btnCancel });

            // Fields are laid out as in CreateControls, but per table and column instead of per
            // property, and they are placed straight on each tab page. SaveChanges depends on
            // this: it walks each page's controls and uses their Tag as the column name.
            if (editorType == AsConfigEditorType.UserFriendly)
            {


                TabControl pgControl = new TabControl();
                pgControl.Name = "pgControl";
                pgControl.Dock = DockStyle.Fill;
                pnlMain.Controls.Add(pgControl);
                //create controls from table config
                //add controls
                int ctrlX = 5;
                int ctrlY = 10;
                int rowLimit = 0;
                int MaxCols = 1;
                int ctrlLabelWidth = 150;
                int ctrlEditWidth = 250;

                int fixedwidth = ctrlX
                        + 2
                        + ctrlLabelWidth
                        + 2
                        + ctrlEditWidth + 20;

                // Starts 429 wide and 200 high. CheckFormResize then grows the form as rows are
                // added.
                cfgForm.Width = fixedwidth * MaxCols;

                cfgForm.Height = 200;
                cfgForm.FormBorderStyle = FormBorderStyle.FixedDialog;

                // Each tab is titled with its table name, which SaveChanges uses to find the table
                // again.
                foreach (DataTable tbl in _Config.Tables)
                {
                    TabPage pg = new TabPage(tbl.TableName);

                    //for each control
                    ctrlX = 5;
                    ctrlY = 5;
                    rowLimit = 0;
                    foreach (DataColumn col in tbl.Columns)
                    {
                        //set label name and width
                        TypeCode typCode = Type.GetTypeCode(col.DataType);
                        // Columns whose type maps to TypeCode.Object get no editor, so only scalar
                        // columns appear on a tab.
                        if (typCode != TypeCode.Object)
                        {
                            Control ctrl = CreateEditControl(col.DataType, col.Caption);
                            ctrl.Name = "ctl" + col.Caption;

                            Label lbl = new Label
                            {
                                Name = "lbl" + col.Caption,
                                Text = col.Caption,
                                Top = ctrlY,
                                Left = ctrlX,
                                Width = ctrlLabelWidth,
                                AutoSize = false
                            };


                            pg.Controls.Add(lbl);


                            pg.Controls.Add(ctrl);
                            ctrl.Left = lbl.Left + lbl.Width + 2;
                            ctrl.Top = ctrlY;
                            ctrl.Width = ctrlEditWidth;
                            ctrl.Tag = col.Caption;




                            // A table with no rows, such as an empty list written back by
                            // SetDataSetValuesFromObject, leaves its fields at their defaults.
                            if (tbl.Rows.Count > 0)
                            {

                                // Plain columns load straight from row 0. Encrypted columns are
                                // decrypted first, and text that fails to decrypt leaves the box
                                // empty.
                                if (_EncryptFields.IndexOf(col.Caption) < 0)
                                {
                                    if (tbl.Rows[0][col].GetType() != typeof(DBNull))
                                    {
                                        try
                                        {
                                            // A value that does not match the control falls into
                                            // the empty catch, leaving the control at its default.
                                            // The NumericUpDown is filled by parsing the value's
                                            // text, so int and decimal columns both load.
                                            if (ctrl is CheckBox)
                                            {
                                                (ctrl as CheckBox).Checked = (bool)tbl.Rows[0][col];
                                            }
                                            else if (ctrl is NumericUpDown)
                                            {
                                                (ctrl as NumericUpDown).Value = decimal.Parse(tbl.Rows[0][col].ToString());

                                            }
                                            else if (ctrl is DateTimePicker)
                                            {
                                                (ctrl as DateTimePicker).Value = (DateTime)tbl.Rows[0][col];
                                            }
                                            else
                                            {
                                                ctrl.Text = tbl.Rows[0][col].ToString();
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // The decrypted text is shown in a TextBox that
                                        // CreateEditControl has already masked with '*'.
                                        ctrl.Text = CryptorEngine.Decrypt(tbl.Rows[0][col].ToString(), _EncryptPassword, true);
                                    }
                                    catch
                                    { }

                                }

                            }

                            // Same row stepping as in CreateControls: with MaxCols at 1, each
                            // field moves y down by its height plus 3 and resets x to 5.
                            rowLimit += 1;
                            ctrlX = ctrl.Left
                                + ctrl.Width
                                + 2;

                            if (rowLimit >= MaxCols)
                            {
                                ctrlY += ctrl.Height + 3;
                                ctrlX = 5;
                            }

                            // pnlMain.Height is read afresh for every field, because the docked
                            // panel grows as CheckFormResize enlarges the form.
                            CheckFormResize(ref ctrlY, ref ctrlX, cfgForm, pnlMain.Height, ctrl, ref MaxCols);
                        }
                    }

                    pgControl.TabPages.Add(pg);
                }
            }
            else
            {
                // The grid edits Configuration itself, so changes reach the object at once and
                // reach the DataSet only when SaveChanges runs. Properties that CreateObject gave
                // PasswordPropertyText show masked here.
                PropertyGrid pg = new PropertyGrid
                {
                    Dock = DockStyle.Fill,
                    ToolbarVisible = false
                };
                pg.Font = new Font(pg.Font.FontFamily, 10.0f);
                pg.SelectedObject = Configuration;
                pnlMain.Controls.Add(pg);
            }
            return cfgForm;
        }

        #endregion
        #region -== Data Functions ==-

        /// <summary>
        /// Returns false for string, Int16, Int32, Int64, Boolean, DateTime and Decimal, and true
        /// for anything else. Because FullName is matched with Contains, types built from these
        /// also count as non-class. int[] has FullName System.Int32[], and List&lt;string&gt;
        /// carries System.String among its generic arguments, so both give false. Color
        /// ("System.Drawing.Color"), double and enums give true.
        /// </summary>
        private bool IsClassType(Type t)
        {
            Type eType = t.GetElementType();
            string arrName = string.Empty;
            if (eType != null)
            {
                arrName = eType.Name.ToLower();
            }
            bool isClassTyp = (t.Name.ToLower() != "string"
                && (t.FullName.Contains("System.String") == false)
                && t.Name.ToLower() != "int16"
                && (t.FullName.Contains("System.Int16") == false)
                && t.Name.ToLower() != "int32"
                && (t.FullName.Contains("System.Int32") == false)
                && t.Name.ToLower() != "int64"
                && (t.FullName.Contains("System.Int64") == false)
                && t.Name.ToLower() != "boolean"
                && (t.FullName.Contains("System.Boolean") == false)
                && t.Name.ToLower() != "datetime"
                && (t.FullName.Contains("System.DateTime") == false)
                && t.Name.ToLower() != "decimal"
                && (t.FullName.Contains("System.Decimal") == false));

            return isClassTyp;
        }

        /// <summary>
        /// Rebuilds a value of typ from the table tblName, recursing for nested members. Arrays and
        /// lists read one item per row. Classes read scalars from row 0 and nested members from
        /// tables named after their properties. Enums and colours read the Value column. Failures
        /// while setting properties are logged to _ErrorList, and the member keeps its default.
        /// </summary>
        private object CreateObject(DataSet dsConfig, string tblName, Type typ)
        {
            DataTable tbl = dsConfig.Tables[tblName];

            object objRet =null;
            // An array is sized to the row count. Each element is a new instance whose properties
            // are copied from columns of the same name, DBNull values skipped, and stored at its
            // row's index.
            if (typ.IsArray)
            {
                Type elemtype = typ.GetElementType();
                Array objRetArray = Array.CreateInstance(elemtype, tbl.Rows.Count);
                object retobj = null;
                foreach (DataRow dr in tbl.Rows)
                {
                    retobj = Activator.CreateInstance(elemtype);
                    PropertyInfo[] elemProps = elemtype.GetProperties();
                    foreach (PropertyInfo pinfo in elemProps)
                    {
                        if (dr[pinfo.Name].GetType() != typeof(DBNull))
                            pinfo.SetValue(retobj, dr[pinfo.Name], null);
                    }
                    objRetArray.SetValue(retobj, tbl.Rows.IndexOf(dr));
                }
                objRet = objRetArray;
            }



            else if (typ.BaseType.IsGenericType || typ.IsGenericType)
            {
                // Lists, and classes derived from a generic base, are created empty and filled
                // through their public Add method. The item type is read from the indexer's Item
                // property.
                objRet = Activator.CreateInstance(typ);

                Type itemType = typ.GetProperty("Item").PropertyType;

                object objc = null;

                MethodInfo method = objRet.GetType().GetMethod("Add");

                if (tbl != null)
                {
                    if (tbl.Rows.Count > 0)
                    {
                        foreach (DataRow dr in tbl.Rows)
                        {
                            // Class items get a fresh instance with properties copied from
                            // same-named columns. Scalar items, such as strings in a List<string>,
                            // take the first column of the row.
                            if (IsClassType(itemType))
                            {
                                objc = Activator.CreateInstance(itemType);
                                PropertyInfo[] elemProps = itemType.GetProperties();
                                foreach (PropertyInfo pinfo in elemProps)
                                {
                                    if (dr[pinfo.Name].GetType() != typeof(DBNull))
                                        pinfo.SetValue(objc, dr[pinfo.Name], null);
                                }
                            }
                            else
                            {
                                if (dr[0].GetType() != typeof(DBNull))
                                {
                                    objc = dr[0];
                                }
                            }
                            method.Invoke(objRet, new object[] { objc });
                        }
                    }
                    else
                    {
                        // An empty table still yields one default item: a new instance for class
                        // items, or string.Empty for a list of strings.
                        if (IsClassType(itemType))
                        {
                            objc = Activator.CreateInstance(itemType);
                        }
                        else
                        {
                            objc = new object();
                            if (itemType == typeof(string))
                            {
                                objc = string.Empty;
                            }
                        }


                        object[] param = new object[] { objc };
                        method.Invoke(objRet, param);

                    }
                }
            }
            else
            {

                // For a class, each scalar property is read from row 0 by column name. Then every
                // class, list or enum property is rebuilt from its own table. Value types other
                // than enums and Color are created but left unfilled.
                PropertyInfo[] objProps = typ.GetProperties();
                TypeCode typCode = TypeCode.Empty;
                objRet = Activator.CreateInstance(typ);

                //if this type is a class
                if (typ.IsClass)
                {
                    foreach (PropertyInfo objProp in objProps)
                    {
                        try
                        {

                            //populate property value from
                            //config table
                            if (objProp.PropertyType == typeof(string))
                            {
                                // Encrypted string properties are decrypted with _EncryptPassword
                                // before being set. A value that fails to decrypt is logged, and
                                // the property keeps its default.
                                if (_EncryptFields.IndexOf(objProp.Name) < 0)
                                {
                                    objProp.SetValue(objRet, tbl.Rows[0][objProp.Name].ToString(), null);
                                }
                                else
                                {
                                    string content = tbl.Rows[0][objProp.Name].ToString();
                                    content = CryptorEngine.Decrypt(content, _EncryptPassword, true);
                                    objProp.SetValue(objRet, content, null);
                                    // Unless ShowPasswordText is set, the decrypted property is
                                    // masked in the PropertyGrid. This is done by attaching, to
                                    // this one object, a provider that adds PasswordPropertyText
                                    // and a description. A property that already declares
                                    // PasswordPropertyText is left as it is.
                                    if (!ShowPasswordText)
                                    {
                                        object[] attrs = objProp.GetCustomAttributes(typeof(PasswordPropertyTextAttribute), false);

                                        if (attrs.Length == 0)
                                        {
                                            PasswordPropertyTextAttribute passwordAttribute = new PasswordPropertyTextAttribute(true);
                                            DescriptionAttribute descriptionAttribute = new DescriptionAttribute("This property is encrypted");

                                            TypeDescriptor.AddProvider(new PropertyAttributesProvider(TypeDescriptor.GetProvider(objRet), objProp.Name, passwordAttribute, descriptionAttribute), objRet);
                                        }

                                    }
                                }
                            }
                            else if (objProp.PropertyType == typeof(int))
                            {
                                // These casts need the column to hold exactly that type, as
                                // columns typed by the saved schema do. A mismatch is logged, and
                                // the property keeps its default.
                                objProp.SetValue(objRet, (int)tbl.Rows[0][objProp.Name], null);
                            }
                            else if (objProp.PropertyType == typeof(decimal))
                            {
                                objProp.SetValue(objRet, (decimal)tbl.Rows[0][objProp.Name], null);

                            }
                            else if (objProp.PropertyType == typeof(DateTime))
                            {
                                objProp.SetValue(objRet, (DateTime)tbl.Rows[0][objProp.Name], null);

                            }
                            else if (objProp.PropertyType == typeof(bool))
                            {
                                objProp.SetValue(objRet, (bool)tbl.Rows[0][objProp.Name], null);
                            }
                            else
                            {
                                objProp.SetValue(objRet, tbl.Rows[0][objProp.Name].ToString(), null);
                            }
                        }
                        catch (Exception err)
                        {
                            _ErrorList.Add("Error Setting property value of [" + objProp.Name + "] " + err.Message);
                        }

                        //if Object
                        typCode = Type.GetTypeCode(objProp.PropertyType);
                        // Class, list and enum properties are rebuilt recursively from the table
                        // named after the property and then assigned.
                        if (typCode == TypeCode.Object || objProp.PropertyType.IsEnum)
                        {
                            if (!objProp.PropertyType.IsGenericType && !objProp.PropertyType.IsEnum && !objProp.PropertyType.BaseType.IsGenericType)
                            {
                                // Plain nested classes that declare no TypeConverter get
                                // ExpandableObjectConverter, added to the type for the whole
                                // process, so the PropertyGrid shows them as expandable nodes.
                                var tconvattrs = objProp.PropertyType.GetCustomAttributes(typeof(TypeConverterAttribute), false);
                                if (tconvattrs.Length == 0)
                                {
                                    TypeConverterAttribute expandable = new TypeConverterAttribute(typeof(ExpandableObjectConverter));

                                    TypeDescriptor.AddAttributes(objProp.PropertyType, expandable);
                                }
                            }

                            object objPropVal = CreateObject(dsConfig, objProp.Name, objProp.PropertyType);
                            try
                            {
                                objProp.SetValue(objRet, objPropVal, null);
                            }
                            catch (Exception err)
                            {
                                _ErrorList.Add("Error Setting property value of [" + objProp.Name + "] " + err.Message);
                            }
                        }
                    }
                }
                else
                {
                    // An enum is read by name from the Value column with Enum.Parse. An unknown
                    // name is logged, and the default value from CreateInstance stays.
                    if (typ.IsEnum)
                    {
                        //get value of enum
                        if (tbl != null)
                        {
                            if (tbl.Rows[0].GetType() != typeof(DBNull))
                            {
                                string rowValue = tbl.Rows[0]["Value"].ToString();
                                try
                                {
                                    objRet = Enum.Parse(typ, rowValue);
                                }
                                catch (Exception err)
                                {
                                    _ErrorList.Add("Error parsing enum of property [" + typ.Name + "] " + err.Message);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (tbl != null)
                        {
                            if (typ == typeof(Color))
                            {
                                if (tbl.Rows[0].GetType() != typeof(DBNull))
                                {
                                    // Parses the text that Color.ToString writes. "Color [A=255,
                                    // R=10, G=20, B=30]" is stripped to "A=255, R=10, G=20, B=30"
                                    // and split into four parts. The number after each '=' (255,
                                    // 10, 20, 30) is passed to Color.FromArgb in that order.
                                    // "Color [Red]" becomes "Red", a single part, which goes to
                                    // Color.FromName.
                                    string cValue = tbl.Rows[0]["Value"].ToString().Replace("Color [", "").Replace("]", "");
                                    string[] colorArray = cValue.Split(',');
                                    Color cret = Color.Empty;
                                    if (colorArray.Length == 4)
                                    {
                                        short red = Convert.ToInt16(colorArray[0].Split('=')[1]);
                                        short green = Convert.ToInt16(colorArray[1].Split('=')[1]);
                                        short blue = Convert.ToInt16(colorArray[2].Split('=')[1]);
                                        short alpha = Convert.ToInt16(colorArray[3].Split('=')[1]);
                                        cret = Color.FromArgb(red, green, blue, alpha);

                                    }
                                    else
                                    {
                                        cret = Color.FromName(cValue);
                                    }
                                    objRet = cret;

                                }
                            }
                        }
                    }
                }

            }

            return objRet;


        }

        /// <summary>
        /// Rebuilds the root object from the first table. That table is named after the root type,
        /// because CreateConfigTable adds it before any nested table.
        /// </summary>
        private Object FillObject(Type objType)
        {
            parentType = objType;
            return CreateObject(_Config, _Config.Tables[0].TableName, objType);
        }

        /// <summary>
        /// Copies the editor's state into _Config and writes the XML and .xsd, or rewrites the
        /// binary file when the config was loaded as binary.
        /// </summary>
        private void SaveChanges(Form EditForm, AsConfigEditorType editorType)
        {
            if (_IsBinarySerialized == false)
            {
                if (editorType == AsConfigEditorType.UserFriendly)
                {

                    // Controls are found by the names CreateEditForm gave them. Any other layout
                    // leaves pg null, and nothing is copied.
                    TabControl pg = EditForm.Controls["pnlMain"].Controls["pgControl"] as TabControl;

                    if (pg != null)
                    {
                        foreach (TabPage pnl in pg.TabPages)
                        {
                            string tblName = pnl.Text;

                            foreach (Control ctl in pnl.Controls)
                            {

                                try
                                {
                                    if (!(ctl is Label))
                                    {
                                        // Each control's Tag holds its column name, and its value
                                        // goes to row 0 of the table named by the tab title.
                                        // Failures are logged per control, so the remaining fields
                                        // are still saved.
                                        if (ctl is CheckBox)
                                            _Config.Tables[tblName].Rows[0][ctl.Tag.ToString()] = (ctl as CheckBox).Checked;
                                        else if (ctl is DateTimePicker)
                                            _Config.Tables[tblName].Rows[0][ctl.Tag.ToString()] = (ctl as DateTimePicker).Value;
                                        else if (ctl is NumericUpDown)
                                            _Config.Tables[tblName].Rows[0][ctl.Tag.ToString()] = (ctl as NumericUpDown).Value;
                                        else
                                        {
                                            // Encrypted columns are written as CryptorEngine
                                            // output under _EncryptPassword, never as the typed
                                            // text.
                                            if (_EncryptFields.IndexOf(ctl.Tag.ToString()) < 0)
                                            {
                                                _Config.Tables[tblName].Rows[0][ctl.Tag.ToString()] = ctl.Text;
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    _Config.Tables[tblName].Rows[0][ctl.Tag.ToString()] = CryptorEngine.Encrypt(ctl.Text, _EncryptPassword, true);

                                                }
                                                catch (Exception err)
                                                {
                                                    _ErrorList.Add("Error encrypting fields whiel saving changes. Property [" + ctl.Tag.ToString() + "] " + err.Message);
                                                }
                                            }

                                        }
                                    }
                                }
                                catch (System.Exception err)
                                {
                                    _ErrorList.Add("Error saving changes. " + err.Message);
                                }
                            }

                        }

                    }
                }
                else
                {
                    // In PropertyGrid mode the edits already live in Configuration, so the whole
                    // object is copied back into the tables, starting from the table named after
                    // its type.
                    SetDataSetValuesFromObject(Configuration, _Config, Configuration.GetType().Name);

                }

                // The schema goes beside the XML with the same base name and an .xsd extension,
                // which LoadConfig reads to restore column types.
                _Config.WriteXmlSchema(Path.ChangeExtension(_Filename, "xsd"));
                _Config.WriteXml(_Filename);
            }
            else
            {
                SaveAsBinary(_Filename);
            }
        }

        //gives one property of an object more attributes, as TypeDescriptor.AddAttributes does for a type
        private sealed class PropertyAttributesProvider : TypeDescriptionProvider
        {
            /// <summary>
            /// Name of the one property to decorate.
            /// </summary>
            private readonly string _PropertyName;
            /// <summary>
            /// Attributes merged into that property's descriptor.
            /// </summary>
            private readonly Attribute[] _Attributes;

            public PropertyAttributesProvider(TypeDescriptionProvider Parent, string PropertyName, params Attribute[] Attributes)
                : base(Parent)
            {
                _PropertyName = PropertyName;
                _Attributes = Attributes;
            }

            /// <summary>
            /// Called by TypeDescriptor for the object this provider was attached to. It wraps
            /// whatever descriptor the parent provider would return.
            /// </summary>
            public override ICustomTypeDescriptor GetTypeDescriptor(Type ObjectType, object Instance)
            {
                return new PropertyAttributesDescriptor(base.GetTypeDescriptor(ObjectType, Instance), this);
            }

            private sealed class PropertyAttributesDescriptor : CustomTypeDescriptor
            {
                private readonly PropertyAttributesProvider _Provider;

                public PropertyAttributesDescriptor(ICustomTypeDescriptor Parent, PropertyAttributesProvider Provider)
                    : base(Parent)
                {
                    _Provider = Provider;
                }

                /// <summary>
                /// Both GetProperties overloads go through AddAttributes, so the PropertyGrid sees
                /// the extra attributes whichever one it calls.
                /// </summary>
                public override PropertyDescriptorCollection GetProperties()
                {
                    return AddAttributes(base.GetProperties());
                }

                public override PropertyDescriptorCollection GetProperties(Attribute[] Attributes)
                {
                    return AddAttributes(base.GetProperties(Attributes));
                }

                /// <summary>
                /// Copies the collection and swaps only the descriptor with the matching name for
                /// one built by TypeDescriptor.CreateProperty, which carries the extra attributes
                /// on top of the existing ones. All other properties pass through unchanged.
                /// </summary>
                private PropertyDescriptorCollection AddAttributes(PropertyDescriptorCollection Properties)
                {
                    PropertyDescriptor[] props = new PropertyDescriptor[Properties.Count];
                    for (int i = 0; i < props.Length; i++)
                    {
                        props[i] = Properties[i];
                        if (props[i].Name == _Provider._PropertyName)
                            props[i] = TypeDescriptor.CreateProperty(props[i].ComponentType, props[i], _Provider._Attributes);
                    }
                    return new PropertyDescriptorCollection(props);
                }
            }
        }

        #endregion
        #region -== Serialization Functions ==-

        /// <summary>
        /// Creates the table for objType and, recursively, for each nested class, list or enum
        /// property, then adds one empty row. Table and column names come from the type or property
        /// names, and column order follows GetProperties. SetDataSetValuesFromObject relies on that
        /// order when it adds rows.
        /// </summary>
        private void CreateConfigTable(DataSet dsConfig, string tblName, Type objType)
        {
            PropertyInfo[] objProps = null;
            Object[] objProp = null;
            TypeCode typCode;

            // System.Object carries no data, so no table is made for it.
            if (objType.FullName == "System.Object")
                return;

            // Lists, arrays and classes derived from a generic base take their columns from their
            // item type's properties and get a single row slot.
            if (objType.BaseType.IsGenericType || objType.IsArray || objType.IsGenericType)
            {
                if (objType.BaseType.IsGenericType || objType.IsGenericType)
                {
                    objProp = new Object[1];
                    objProps = objType.GetProperty("Item").PropertyType.GetProperties();
                }
                else if (objType.IsArray)
                {
                    objProp = new Object[1];
                    objProps = objType.GetElementType().GetProperties();
                }
            }
            else
            {
                // Classes get one column per public property. Structs, enums and colours leave
                // objProps null and end up with a single Value column below.
                if (objType.IsClass)
                {
                    objProps = objType.GetProperties();
                    objProp = new Object[objProps.Length];
                }
                else
                {
                    objProp = new Object[1];
                }
            }
            // Tables are named after properties, so every class, list, enum or colour property
            // name has to be unique across the whole graph. DataTableCollection.Add throws
            // DuplicateNameException on a repeat.
            DataTable tbl = _Config.Tables.Add(tblName);

            if (IsClassType(objType))
            {
                if (objProps != null)
                {
                    for (int i = 0; i < objProps.Length; i++)
                    {
                        tbl.Columns.Add(objProps[i].Name, objProps[i].PropertyType);
                        typCode = Type.GetTypeCode(objProps[i].PropertyType);
                        // Class, list and enum properties also get their own table, named after
                        // the property. The column added for them here stays typed as that class.
                        if (typCode == TypeCode.Object || objProps[i].PropertyType.IsEnum)
                        {
                            CreateConfigTable(dsConfig, objProps[i].Name, objProps[i].PropertyType);
                        }
                    }
                }
                else
                {
                    tbl.Columns.Add("Value");
                    objProp = new Object[1];
                }
            }
            else
            {
                // Scalar lists, for which IsClassType is false (for example List<string>), get a
                // single Value column typed by the indexer's item type. Failures are logged, and
                // the table is left without that column.
                try
                {
                    tbl.Columns.Add("Value", objType.GetProperty("Item").PropertyType);

                }
                catch (Exception err)
                {
                    _ErrorList.Add("Error creating configTable for class [" + objType.Name + "] " + err.Message);
                }
            }
            // Adds one empty row, so that later reads and writes of Rows[0] find a row.
            dsConfig.Tables[tblName].Rows.Add(objProp);
        }

        /// <summary>
        /// Copies the object's values into the tables that CreateConfigTable laid out, recursing
        /// for nested class, list and generic properties into the table named after each property.
        /// </summary>
        private void SetDataSetValuesFromObject(Object obj, DataSet dsConfig, string tblName)
        {
            PropertyInfo[] objProps = null;

            DataTable tbl = dsConfig.Tables[tblName];
            Type objType = obj.GetType();

            if (objType.BaseType.IsGenericType || objType.IsGenericType || objType.IsArray)
            {
                // A list's table is rebuilt from scratch: existing rows are cleared, then one row
                // is added per non-null item. Class items supply their property values in
                // GetProperties order, which matches the order in which CreateConfigTable made the
                // columns. Scalar items fill a single value.
                int objCount = ((System.Collections.IList)obj).Count;

                object objc = null;

                tbl.Rows.Clear();
                for (int i = 0; i < objCount; i++)
                {
                    objc = ((System.Collections.IList)obj)[i];

                    if (objc != null)
                    {
                        objProps = objc.GetType().GetProperties();
                        Object[] objVals = new Object[objProps.Length];
                        if (IsClassType(objc.GetType()))
                        {
                            for (int j = 0; j < objProps.Length; j++)
                            {
                                objVals[j] = objProps[j].GetValue(objc, null);
                            }
                        }
                        else
                        {
                            objVals = new Object[] { objc };
                        }
                        tbl.Rows.Add(objVals);
                    }
                }
            }
            else
            {
                objProps = objType.GetProperties();
                if (objType.IsClass)
                {
                    foreach (PropertyInfo objProp in objProps)
                    {
                        // Class-typed and generic properties are written to their own table.
                        // Scalars go to row 0 of this table under the property's name.
                        if (IsClassType(objProp.PropertyType) || objProp.PropertyType.IsGenericType)
                        {
                            SetDataSetValuesFromObject(objProp.GetValue(obj, null), dsConfig, objProp.Name);
                        }
                        else
                        {
                            object objVal = null;
                            try
                            {
                                objVal = objProp.GetValue(obj, null);
                                // Values of encrypted properties are stored as their encrypted
                                // text. An error while reading or encrypting is logged and leaves
                                // the cell null.
                                if (_EncryptFields.IndexOf(objProp.Name) > -1)
                                {
                                    objVal = CryptorEngine.Encrypt(objVal.ToString(), _EncryptPassword, true);
                                }

                            }
                            catch (Exception err)
                            {
                                _ErrorList.Add("Error decrypting password protected property [" + err.Message + "] " + err.Message);
                            }
                            tbl.Rows[0][objProp.Name] = objVal;

                        }
                    }
                }
                else
                {
                    // An enum is stored by name through its ToString, which CreateObject turns
                    // back into a value with Enum.Parse.
                    if (objType.IsEnum)
                    {
                        MethodInfo mthd = objType.GetMethod("ToString", Type.EmptyTypes);
                        object oValue = mthd.Invoke(obj, null);
                        tbl.Rows[0]["Value"] = oValue;

                    }
                    else
                    {

                        try
                        {
                            // A colour is stored as its ToString text, for example "Color [Red]"
                            // or "Color [A=255, R=10, G=20, B=30]", the forms CreateObject parses.
                            if (objType == typeof(Color))
                            {
                                MethodInfo mthd = objType.GetMethod("ToString");
                                object oValue = mthd.Invoke(obj, null);
                                tbl.Rows[0]["Value"] = oValue;
                            }

                        }
                        catch (Exception err)
                        {
                            _ErrorList.Add("Error setting value of color property [" + objType.Name + "]" + err.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts a fresh DataSet laid out from objType and writes its empty schema and XML. The
        /// file's base name becomes the DataSet name and namespace, so settings.xml gives
        /// "settings" and settings.xsd. It marks the config as new, so the first ShowEditor saves.
        /// </summary>
        private void CreateConfig(string SaveToFilename, Type objType)
        {
            FreeDataSet();

            _Config = new DataSet(Path.GetFileNameWithoutExtension(SaveToFilename));

            string prefix = Path.GetFileNameWithoutExtension(SaveToFilename);

            _Config.Namespace = prefix;
            CreateConfigTable(_Config, objType.Name, objType);
            _Config.WriteXmlSchema(Path.ChangeExtension(SaveToFilename, ".xsd"));
            _Config.WriteXml(SaveToFilename);

            _Filename = SaveToFilename;
            FreeEditForm();
            _EditForm = CreateEditForm(_Config, AsConfigEditorType.System);
            _IsNewCreated = true;
        }
        /// <summary>
        /// Serializes the object graph of _ConfigObject to _Filename with BinaryFormatter. Every
        /// type in the graph has to be marked serializable, or Serialize throws.
        /// </summary>
        private void SaveAsBinary(string SaveToFilename)
        {
            BinaryFormatter formatter = new BinaryFormatter();

            using (FileStream fs = new FileStream(_Filename, FileMode.OpenOrCreate))
            {
                formatter.Serialize(fs, _ConfigObject);
            }
        }
        private void CheckSerialization(Type objType)
        {

        }

        //lets a binary config file hold only the types that T is made of
        private sealed class ConfigBinder : SerializationBinder
        {
            /// <summary>
            /// Every type that a serialized T may contain. The set is filled once, at construction.
            /// </summary>
            private readonly HashSet<Type> _Types = new HashSet<Type>();

            public ConfigBinder()
            {
                AddType(typeof(T));
            }

            /// <summary>
            /// Adds a type and, recursively, its array element type, its generic arguments and the
            /// types of all its instance fields, private ones included, all the way down the
            /// base-class chain. Fields marked NonSerialized are skipped. HashSet.Add returns false
            /// for a type already seen, which ends the recursion on repeats and cycles.
            /// </summary>
            private void AddType(Type Typ)
            {
                if (Typ == null || !_Types.Add(Typ))
                    return;
                AddType(Typ.GetElementType());
                foreach (Type arg in Typ.GetGenericArguments())
                    AddType(arg);
                for (Type t = Typ; t != null; t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!field.IsNotSerialized)
                            AddType(field.FieldType);
                    }
                }
            }

            /// <summary>
            /// Resolves the type name and assembly name recorded in the stream. The type is
            /// accepted only if it is in the set, or is a generic type whose arguments are all in
            /// the set; &amp;&amp; binds tighter than ||. A type outside the set, or one that
            /// cannot be found, makes deserialization stop with a SerializationException.
            /// </summary>
            public override Type BindToType(string AssemblyName, string TypeName)
            {
                Type typ = Type.GetType(TypeName + ", " + AssemblyName);
                //a generic over those types too, such as the comparer a Dictionary<string, int> keeps
                if (typ == null || !(_Types.Contains(typ) || typ.IsGenericType && typ.GetGenericArguments().All(_Types.Contains)))
                    throw new SerializationException("Type [" + TypeName + "] is not part of the configuration");
                return typ;
            }
        }

        #endregion
        #region -== Dispose Functions ==-

        /// <summary>
        /// Disposes the current dialog, if any. The field still refers to the disposed form until
        /// it is reassigned.
        /// </summary>
        private void FreeEditForm()
        {
            if (_EditForm != null)
            {
                _EditForm.Dispose();

            }
        }

        /// <summary>
        /// Disposes the current DataSet, if any, without clearing the field.
        /// </summary>
        private void FreeDataSet()
        {
            if (_Config != null)
            {
                _Config.Dispose();
            }
        }

        /// <summary>
        /// Clears the file name and disposes the DataSet and the dialog. The configuration object
        /// itself is left as it is.
        /// </summary>
        public void Dispose()
        {
            _Filename = "";
            FreeDataSet();
            FreeEditForm();
        }

        #endregion

        #region -== External Methods ==-

        /// <summary>
        /// Loads, or creates on first use, the file for T. For XML, a missing file is generated
        /// from T's layout. An existing file is read against its schema, which is inferred and
        /// saved first if the .xsd is absent, and the object is then rebuilt from the tables. For
        /// binary, a missing file is written from a default T, and an existing one is deserialized
        /// through ConfigBinder. Read failures are rethrown with a short prefix.
        /// </summary>
        public void LoadConfig(string Filename, bool IsSerialized)
        {
            // Creates a T only to learn its runtime type, which drives the table layout and the
            // rebuild.
            T firstobj = Activator.CreateInstance<T>();
            Type tp = firstobj.GetType();
            _IsBinarySerialized = IsSerialized;

            //clear error log
            _ErrorList.Clear();

            //save the filename for reference
            _Filename = Filename;
            //free edit form
            FreeEditForm();

            //Object Deserialization

            if (_IsBinarySerialized == false)
            {
                //check if file exists 
                if (File.Exists(_Filename) == false)
                {
                    //if not create a new file from object config
                    CreateConfig(_Filename, tp);
                }
                else
                {
                    //createnew DataSet
                    _Config = new DataSet();

                    //check if schema exists
                    string fnSchema;
                    // Without a schema, the XML is read once to infer one, the schema is saved,
                    // and the DataSet is reset. The file is then read against the schema, so its
                    // columns get their declared types.
                    try
                    {
                        fnSchema = (Path.ChangeExtension(_Filename, ".xsd"));
                        if (File.Exists(fnSchema) == false)
                        {
                            _Config.ReadXml(_Filename);
                            _Config.WriteXmlSchema(fnSchema);
                            _Config.Reset();
                        }
                        //load the schema
                        _Config.ReadXmlSchema(fnSchema);
                        //load the configxml
                        _Config.ReadXml(_Filename);
                    }
                    catch (Exception err)
                    {
                        // Only the original message text is carried over; the original exception
                        // is not kept as the inner exception.
                        throw new Exception("Invalid XML format" + Environment.NewLine + err.Message);
                    }
                }
                //initialize config object
                _ConfigObject = FillObject(tp);
            }
            else
            {
                try
                {
                    //check if file exists 
                    if (File.Exists(_Filename) == false)
                    {
                        // A missing binary file is created from a default T and written at once.
                        _ConfigObject = Activator.CreateInstance(tp);
                        SaveAsBinary(_Filename);
                    }
                    else
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        // The binder limits deserialization to the types that T is made of.
                        formatter.Binder = new ConfigBinder();

                        using (FileStream fs = File.Open(Filename, FileMode.Open))
                        {
                            _ConfigObject = formatter.Deserialize(fs);
                        }
                    }
                }
                catch (Exception err)
                {
                    throw new Exception("Invalid serialized object" + Environment.NewLine + err.Message);
                }

            }
            // Reached only when nothing above threw.
            IsLoaded = true;

        }

        /// <summary>
        /// Reads only the DataSet, for the table-based editor. The .xsd has to exist, or the schema
        /// read fails and is rethrown as "Invalid XML format". _ConfigObject, the binary flag and
        /// the error log are left as they were.
        /// </summary>
        public void LoadConfig(string Filename)
        {
            _Filename = Filename;
            FreeDataSet();

            _Config = new DataSet();
            try
            {
                //check existing schema
                _Config.ReadXmlSchema(Path.ChangeExtension(_Filename, ".xsd"));
                //load the config
                _Config.ReadXml(_Filename);
            }
            catch (Exception err)
            {
                throw new Exception("Invalid XML format" + Environment.NewLine + err.Message);
            }
            IsLoaded = true;
        }

        /// <summary>
        /// Replaces the key and the whole list of encrypted property names. Call it before
        /// LoadConfig, because loading decrypts these properties and the editors mask them.
        /// </summary>
        public void EcnryptProperties(string EncryptPassword, params string[] PropertyNames)
        {
            _EncryptPassword = EncryptPassword;
            _EncryptFields.Clear();
            foreach (string p in PropertyNames)
            {
                _EncryptFields.Add(p);
            }

        }

        /// <summary>
        /// Rebuilds the dialog for the current UIType, shows it modally and returns its result.
        /// Changes are saved when the user clicks Save.
        /// </summary>
        public DialogResult ShowEditor()
        {
            FreeEditForm();


            _EditForm = CreateEditForm(_Config, UIType);
            DialogResult dr = DialogResult.Cancel;
            try
            {
                dr = _EditForm.ShowDialog();

                // A file that CreateConfig has just written is saved even when the dialog is
                // cancelled. The flag is cleared only after a save succeeds.
                if (dr == DialogResult.OK || _IsNewCreated)
                {
                     try
                     {
                      SaveChanges(_EditForm, UIType);
                      _IsNewCreated = false;
                     }
                     catch (Exception err)
                     {
                      throw new Exception("Unable to save changes" + Environment.NewLine + err.Message);
                     }
                }
            }
            catch (Exception err)
            {
                throw err;
            }


            return dr;
        }
        #region -== External Properties ==-


        /// <summary>
        /// Set to true by either LoadConfig once reading succeeds. Nothing sets it back to false.
        /// </summary>
        public bool IsLoaded { get; private set; }
        public T Configuration
        {
            get
            {
                // Casts the stored object. It holds a T only after a LoadConfig that rebuilt or
                // deserialized one.
                return (T)_ConfigObject;
            }
        }
        public string[] ErrorLog
        {
            get
            {
                // Returns a copy, so errors logged later do not change an array already handed
                // out.
                return _ErrorList.ToArray();
            }
        }
        /// <summary>
        /// Chooses the editor ShowEditor builds. It is read both when the dialog is created and
        /// when its changes are saved.
        /// </summary>
        public AsConfigEditorType UIType { get; set; }
        /// <summary>
        /// Read while LoadConfig rebuilds the object, so it only affects masking when set before
        /// loading.
        /// </summary>
        public bool ShowPasswordText { get; set; }
        #endregion
        #endregion

    }
}
