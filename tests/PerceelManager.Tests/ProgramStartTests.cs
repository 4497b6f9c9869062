/*
 * Starts the program through ProgramFixture and checks the field list, settings recovery, logging
 * and window size. It also checks the setup form and how Controller's message boxes turn button
 * presses into results. A last test drives KeyboardButton's protected mouse handlers by reflection
 * to check the kept-pressed toggle.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PerceelManager2009;
using PerceelManager2009.Classes;
using PerceelManager2009.Components;
using PerceelManager2009.Forms;
using Xunit;

namespace PerceelManager.Tests
{
    public class ProgramStartTests
    {
        [Fact]
        public void StartListsThePcFieldsSortedAsTheSettingsSay()
        {
            using var app = new ProgramFixture();
            // file, name and date order all differ; the default settings sort by name
            ProgramFixture.WriteField(app.PcFolder, "1.kml", "Zeta", new DateTime(2021, 5, 1), 1.5f);
            ProgramFixture.WriteField(app.PcFolder, "2.kml", "Alpha", new DateTime(2019, 5, 1), 2.25f, "Spraying", "Seeding");
            ProgramFixture.WriteField(app.PcFolder, "3.kml", "Midden", new DateTime(2020, 5, 1), 30000f);
            File.WriteAllText(Path.Combine(app.SettingsFolder, "settings.xml"), "<settings><user>"); // can't be read: named, and made again

            app.Start(terminal: true);

            // Fields show their name, and each field's operations follow it, indented by two
            // spaces.
            string[] rows = app.List.Items.Cast<object>().Select(i => i is KMLField f ? f.Name : "  " + ((KMLOperation)i).Name).ToArray();
            // The operations stay in file order (Spraying before Seeding) while the fields are
            // sorted.
            Assert.Equal(new[] { "Alpha", "  Spraying", "  Seeding", "Midden", "Zeta" }, rows);
            // Items[3] is Midden, written with 30000; 30000 / 10000 = 3, compared to 3 decimals.
            Assert.Equal(3f, ((KMLField)app.List.Items[3]).Area, 3); // m2 read as ha
            // After the broken file fails to load, a readable settings file with the name sort is
            // found in its place.
            Assert.Equal(SortMode.Name, new Settings(Path.Combine(app.SettingsFolder, "settings.xml")).Sort);
            Assert.Contains("----Application startup----", app.Log());
            // The window is expected to take the full size of the screen it is on.
            Assert.Equal(Screen.GetBounds(app.Window).Size, app.Window.Size);
            Assert.Contains("Error loading settings file: ", app.Log());
        }

        [Fact]
        public void SetupOpensAndMessageBoxAnswersTheButtonPressed()
        {
            using var app = new ProgramFixture();
            app.Start();
            using (var setup = new frmSetup(app.Controller))
            {
                setup.Show();
                // imgLanguages is private, so it is read by reflection.
                var images = (ImageList)typeof(frmSetup).GetField("imgLanguages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(setup);
                Assert.Equal(6, images.Images.Count);
                Assert.Equal("Sort fields by:", setup.Controls.Find("lblSortMessage", true)[0].Text);
            }

            // OK / Cancel: Controller's delete confirmation
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            // ProcessKMLFiles returns false when the delete confirmation is cancelled and true
            // when it is confirmed.
            app.Answer("Cancel");
            Assert.False(app.Controller.ProcessKMLFiles(worker, ProcessAction.Delete));
            app.Answer("OK");
            Assert.True(app.Controller.ProcessKMLFiles(worker, ProcessAction.Delete));
            Assert.Equal(new[] { "Delete the selected fields?", "Delete the selected fields?" }, app.Messages);

            // text buttons Overwrite / Copy / Cancel answer OK / Cancel / Abort; apply to all stops asking
            string file = ProgramFixture.WriteField(app.PcFolder, "a.kml", "A", DateTime.Now, 1f);
            app.Answer("Overwrite");
            Assert.Equal(ImportOption.Overwrite, app.Controller.ImportField(file));
            app.Answer("Cancel");
            Assert.Equal(ImportOption.Abort, app.Controller.ImportField(file));
            app.Answer("Copy", applyToAll: true);
            Assert.Equal(ImportOption.Copy, app.Controller.ImportField(file));
            // ApplyToAll is static, so it is reset below; otherwise it would carry into later
            // tests in the same process.
            Assert.True(Controller.ApplyToAll);
            // No box opens this time: the 5 messages are 2 delete confirmations and 3 import
            // prompts.
            Assert.Equal(ImportOption.Copy, app.Controller.ImportField(file));
            Controller.ApplyToAll = false;
            Assert.Equal($"'{file}' already exists.", app.Messages.Last());
            Assert.Equal(5, app.Messages.Count);
        }

        [Fact]
        public void KeyboardButtonKeptPressedComesUpAtTheNextPress()
        {
            using var button = new KeyboardButton("Shift", 50, 50, null) { KeepPressed = true };
            // OnMouseDown and OnMouseUp are non-public, so they are invoked by reflection with a
            // single left click at (5,5).
            void Mouse(string handler) => typeof(KeyboardButton).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(button, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            Image up = button.BackgroundImage;
            Mouse("OnMouseDown");
            Image down = button.BackgroundImage;
            Assert.NotNull(up);
            Assert.NotSame(up, down);
            Mouse("OnMouseUp");
            // With KeepPressed, releasing leaves the pressed image, and only the next press and
            // release bring back the original.
            Assert.Same(down, button.BackgroundImage);
            Mouse("OnMouseDown");
            Mouse("OnMouseUp");
            Assert.Same(up, button.BackgroundImage);
        }
    }
}
