/*
 * Tests AsConfig<T> end to end. Each test loads or creates a settings file in its own temporary
 * folder, drives the modal editor from a WinForms timer, then reloads the file to check what was
 * written. Load marks Password as encrypted before LoadConfig. SaveFilled builds on Load: it sets
 * every property kind and confirms the editor with OK. Drive keeps the last editor form in
 * _LastForm so a later assertion can inspect it. Settings mixes strings, numbers, a date, an enum,
 * a Color, a nested object, a list and an array, and the schema must give the last five their own
 * tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using AsConfigEditor;
using Xunit;

namespace Tests
{
    public enum Level
    {
        Low,
        High
    }

    [Serializable]
    public class Inner
    {
        public string Host { get; set; }
    }

    [Serializable]
    public class Item
    {
        public string Label { get; set; }
    }

    /// <summary>
    /// Settings and every type it holds carry [Serializable], which BinaryFormatter requires of
    /// each object in a graph it writes.
    /// </summary>
    [Serializable]
    public class Settings
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public int Count { get; set; }
        public decimal Price { get; set; }
        public bool Enabled { get; set; }
        public DateTime When { get; set; }
        public Level Level { get; set; }
        public Color Tint { get; set; }
        public Inner Inner { get; set; }
        public List<Item> Items { get; set; }
        public Item[] Parts { get; set; }
    }

    public class ConfigTests
    {
        /// <summary>
        /// A fresh GUID folder per test instance, and xUnit creates one instance per test, so tests
        /// never share the settings file, the .xsd beside it or the .bin variant.
        /// </summary>
        private readonly string _File = Path.Combine(Path.GetTempPath(), "cfg" + Guid.NewGuid().ToString("N"), "settings.xml");
        /// <summary>
        /// Set by Drive to the editor form it clicked, so a test can still reach that form after
        /// ShowEditor has returned.
        /// </summary>
        private Form _LastForm;

        public ConfigTests()
        {
            // Created up front because every config path the tests use lies inside this folder.
            Directory.CreateDirectory(Path.GetDirectoryName(_File));
        }

        //shows the editor; once the form named EditForm is open, edits it and clicks Button
        private DialogResult Drive<T>(AsConfig<T> Config, string Button, Action<Form> Edit = null)
        {
            // ShowEditor blocks in a modal loop, so the form is reached from a WinForms Timer
            // whose Tick runs on the same UI thread inside that loop, polling every 100 ms until
            // the form is visible.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "EditForm" && f.Visible);
                if (form == null)
                    return;
                // Stopped before editing and clicking, so the handler cannot run a second time
                // while Edit runs or while the click closes the dialog.
                timer.Stop();
                _LastForm = form;
                if (Edit != null)
                    Edit(form);
                ((Button)form.Controls.Find(Button, true)[0]).PerformClick();
            };
            timer.Start();
            try
            {
                return Config.ShowEditor();
            }
            finally
            {
                // Disposed whether ShowEditor returns or throws, so no timer outlives the test.
                timer.Dispose();
            }
        }

        private static T Find<T>(Form F, string Name) where T : Control
        {
            // Single throws unless exactly one control of that name exists anywhere in the form's
            // tree, so a missing or duplicated editor control fails the test here.
            return (T)F.Controls.Find(Name, true).Single();
        }

        private AsConfig<Settings> Load(string Password = "pw")
        {
            AsConfig<Settings> config = new AsConfig<Settings>();
            // Set before LoadConfig so loading already knows which property is encrypted; the
            // wrong-password test passes a different value here.
            config.EcnryptProperties(Password, "Password");
            // false selects the XML format; the binary test passes true with a .bin path.
            config.LoadConfig(_File, false);
            return config;
        }

        private static void Fill(Settings S)
        {
            S.Name = "alpha";
            S.Password = "s3cret";
            S.Count = 420;
            S.Price = 12.5m;
            S.Enabled = true;
            S.When = new DateTime(2024, 5, 6, 7, 8, 9);
            S.Level = Level.High;
            S.Tint = Color.FromArgb(255, 10, 20, 30);
            // Inner is not assigned here, so this relies on LoadConfig having created the nested
            // object.
            S.Inner.Host = "db.local";
            S.Items = new List<Item> { new Item { Label = "one" }, new Item { Label = "two" } };
            S.Parts = new[] { new Item { Label = "p1" } };
        }

        private AsConfig<Settings> SaveFilled()
        {
            AsConfig<Settings> config = Load();
            Fill(config.Configuration);
            // Saving happens through the editor's OK button rather than a direct save call.
            Assert.Equal(DialogResult.OK, Drive(config, "btnOK"));
            return config;
        }

        [Fact]
        public void NewXmlConfig_WritesXmlAndSchemaWithATablePerKind()
        {
            AsConfig<Settings> config = Load();

            Assert.True(config.IsLoaded);
            Assert.NotNull(config.Configuration);
            Assert.True(File.Exists(_File));
            DataSet schema = new DataSet();
            // The schema lives beside the file, with the same name and an .xsd extension.
            schema.ReadXmlSchema(Path.ChangeExtension(_File, ".xsd"));
            string[] tables = schema.Tables.Cast<DataTable>().Select(t => t.TableName).ToArray();
            // Assert.Subset checks that all six names are among the schema's tables; extra tables
            // are allowed.
            Assert.Subset(new HashSet<string>(tables), new HashSet<string> { "Settings", "Inner", "Items", "Parts", "Level", "Tint" });
        }

        [Fact]
        public void SystemEditor_Save_ThenLoad_ReadsEveryKindBack()
        {
            SaveFilled();

            AsConfig<Settings> reloaded = Load();
            Settings s = reloaded.Configuration;
            Assert.True(reloaded.IsLoaded);
            Assert.Equal("alpha", s.Name);
            Assert.Equal("s3cret", s.Password);
            Assert.Equal(420, s.Count);
            Assert.Equal(12.5m, s.Price);
            Assert.True(s.Enabled);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), s.When);
            Assert.Equal(Level.High, s.Level);
            // Compared through ToArgb because Color equality also weighs name and state, not only
            // the channel values.
            Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), s.Tint.ToArgb());
            Assert.Equal("db.local", s.Inner.Host);
            Assert.Equal(new[] { "one", "two" }, s.Items.Select(i => i.Label));
            Assert.Equal("p1", s.Parts.Single().Label);

            //without its schema, the schema is written again and the items are not loaded twice
            File.Delete(Path.ChangeExtension(_File, ".xsd"));
            Settings noSchema = Load().Configuration;
            Assert.Equal("alpha", noSchema.Name);
            Assert.Equal(new[] { "one", "two" }, noSchema.Items.Select(i => i.Label));
            Assert.True(File.Exists(Path.ChangeExtension(_File, ".xsd")));
        }

        [Fact]
        public void SystemEditor_Cancel_SavesANewFile_ButNotChangesToAnExistingOne()
        {
            AsConfig<Settings> created = Load();
            created.Configuration.Name = "first";
            // The dialog result is Cancel, yet the next Load expects "first" on disk, because this
            // file did not exist before.
            Assert.Equal(DialogResult.Cancel, Drive(created, "btnCancel"));

            AsConfig<Settings> existing = Load();
            Assert.Equal("first", existing.Configuration.Name);
            existing.Configuration.Name = "second";
            // This cancelled edit is to a file that already existed, so the final Load must still
            // read the earlier value.
            Drive(existing, "btnCancel");

            Assert.Equal("first", Load().Configuration.Name);
        }

        [Fact]
        public void UserFriendlyEditor_ShowsATabPerTable_AndSavesTheEditedControls()
        {
            SaveFilled();
            AsConfig<Settings> config = Load();
            // Switching UIType after loading replaces the property grid with controls named ctl
            // plus the property name, laid out on tab pages of pgControl.
            config.UIType = AsConfigEditorType.UserFriendly;
            DateTime when = new DateTime(2025, 1, 2, 3, 4, 5);
            decimal shownCount = 0;

            Drive(config, "btnOK", f =>
            {
                // Read before any edit, to prove the control showed the saved 420.
                shownCount = Find<NumericUpDown>(f, "ctlCount").Value;
                // One tab per schema table, counted by TableCount from the same .xsd.
                Assert.Equal(TableCount(), Find<TabControl>(f, "pgControl").TabPages.Count);
                // The encrypted property is shown masked but holds its decrypted text.
                Assert.Equal('*', Find<TextBox>(f, "ctlPassword").PasswordChar);
                Assert.Equal("s3cret", Find<TextBox>(f, "ctlPassword").Text);
                Find<TextBox>(f, "ctlName").Text = "beta";
                Find<NumericUpDown>(f, "ctlCount").Value = 7;
                Find<DateTimePicker>(f, "ctlWhen").Value = when;
                Find<CheckBox>(f, "ctlEnabled").Checked = false;
                Find<TextBox>(f, "ctlHost").Text = "other.local";
            });

            Settings s = Load().Configuration;
            Assert.Equal(420, shownCount);
            Assert.Equal("beta", s.Name);
            Assert.Equal(7, s.Count);
            Assert.Equal(when, s.When);
            Assert.False(s.Enabled);
            Assert.Equal("other.local", s.Inner.Host);
            // Password was not edited, so it must survive the encrypt and decrypt round trip
            // unchanged.
            Assert.Equal("s3cret", s.Password);
        }

        private int TableCount()
        {
            DataSet ds = new DataSet();
            ds.ReadXmlSchema(Path.ChangeExtension(_File, ".xsd"));
            return ds.Tables.Count;
        }

        [Fact]
        public void EncryptedProperty_IsStoredEncrypted_AndNeedsItsPassword()
        {
            SaveFilled();

            // The plain text must not appear anywhere in the saved XML.
            Assert.DoesNotContain("s3cret", File.ReadAllText(_File));
            Settings loaded = Load().Configuration;
            Assert.Equal("s3cret", loaded.Password);
            // Only the encrypted property reports PasswordPropertyText on the loaded object.
            Assert.True(IsPassword(loaded, "Password"));
            Assert.False(IsPassword(loaded, "Name"));
            AsConfig<Settings> wrong = Load("wrong");
            // A wrong password does not throw: the value differs from the original and ErrorLog
            // gains an entry naming the property in brackets.
            Assert.NotEqual("s3cret", wrong.Configuration.Password);
            Assert.Contains(wrong.ErrorLog, e => e.Contains("[Password]"));
        }

        //as the System editor's PropertyGrid sees the property
        private static bool IsPassword(object Component, string Property)
        {
            // For a property without the attribute, the AttributeCollection indexer returns the
            // attribute's default instance, whose Password is false, so the cast does not fail for
            // Name.
            return ((PasswordPropertyTextAttribute)TypeDescriptor.GetProperties(Component)[Property].Attributes[typeof(PasswordPropertyTextAttribute)]).Password;
        }

        [Fact]
        public void BinaryConfig_IsCreated_AndSavedByTheEditor()
        {
            string file = Path.ChangeExtension(_File, ".bin");
            AsConfig<Settings> config = new AsConfig<Settings>();
            // true selects the binary format; loading a file that does not exist creates it.
            config.LoadConfig(file, true);
            Assert.True(File.Exists(file));
            config.Configuration.Name = "binary";
            Assert.Equal(DialogResult.OK, Drive(config, "btnOK"));

            AsConfig<Settings> reloaded = new AsConfig<Settings>();
            reloaded.LoadConfig(file, true);
            Assert.Equal("binary", reloaded.Configuration.Name);

            using (FileStream fs = File.Create(file))
            {
                // Overwrites the file with a well-formed serialized object of the wrong type, so
                // loading reaches the type check rather than a format error.
                new BinaryFormatter().Serialize(fs, new ArrayList { "other" });
            }
            // Assert.Throws matches the exact type Exception, not a subclass of it.
            Exception ex = Assert.Throws<Exception>(() => new AsConfig<Settings>().LoadConfig(file, true));
            Assert.Contains("Invalid serialized object", ex.Message);
        }

        [Fact]
        public void DataSetOnly_IsEditedAndSavedInTheUserFriendlyEditor()
        {
            SaveFilled();
            // With object as T there is no typed configuration, and the editor works on the file's
            // tables directly.
            AsConfig<object> config = new AsConfig<object> { UIType = AsConfigEditorType.UserFriendly };
            // No format flag is passed; the file is the XML one SaveFilled has just written.
            config.LoadConfig(_File);

            Drive(config, "btnOK", f => Find<TextBox>(f, "ctlName").Text = "edited");

            DataSet saved = new DataSet();
            saved.ReadXmlSchema(Path.ChangeExtension(_File, ".xsd"));
            // The schema is read first so the XML loads into the same tables and column types.
            saved.ReadXml(_File);
            Assert.Equal("edited", saved.Tables["Settings"].Rows[0]["Name"]);
        }

        [Fact]
        public void Dispose_FreesTheEditForm()
        {
            AsConfig<Settings> config = SaveFilled();
            // After ShowEditor returns, the form is still alive, held by the config.
            Assert.False(_LastForm.IsDisposed);

            config.Dispose();

            Assert.True(_LastForm.IsDisposed);
        }
    }
}
