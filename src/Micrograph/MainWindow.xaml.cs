/*
 * Drives a WPF viewer for multi-frame TIFF images, typically microscope captures. Opening a file
 * fills Images_ComboBox with every .tif in that folder. Selecting one calls Get_Image, which
 * decodes it, builds a thumbnail and signal-name entry per frame, and sets the list selection.
 * That selection then passes through GoToFrame into the viewer and the metadata panels. The shared
 * fields (folder, open stream, decoder and metadata copy) are replaced on each load, and
 * Set_Items_IsEnabled must run after a decoder exists because it reads the frame count. The rest
 * toggles panels, toolbars, window sizing and zoom levels, and keeps a scale label in step with
 * the displayed width.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Micrograph
{
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Folder of the image last chosen in Open_File; Images_ComboBox holds bare file names that are
    /// combined with this folder again on selection.
    /// </summary>
    String ImageDirectory;
    /// <summary>
    /// Stream of the image being shown; it stays open until Get_Image replaces it or Close_File
    /// closes it.
    /// </summary>
    FileStream             MyFileStream;
    /// <summary>
    /// Decoder for the current image; the viewer, export, thumbnails, zoom and scale bar all read
    /// frames from it.
    /// </summary>
    TiffBitmapDecoder      MyTiffBitmapDecoder;
    /// <summary>
    /// Copy of the metadata of the frame processed last; Set_Overlay_Content, Set_Tags_Content and
    /// Scale_Changed all query it.
    /// </summary>
    BitmapMetadata         MyMetadata;

    /// <summary>Default constructor</summary>
    public MainWindow()
    {
      InitializeComponent();
      // Columns 0 (frames panel) and 2 (metadata panel) start at zero width; the panel toggles and
      // Set_Items_IsEnabled later give them 176 and 340 pixels.
      Images_Grid.ColumnDefinitions[0].Width = new GridLength(0, GridUnitType.Pixel);
      Images_Grid.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Pixel);
    }


    private void Open_File(object sender, RoutedEventArgs e)
    {
      // Create OpenFileDialog 
      OpenFileDialog dlg = new OpenFileDialog();

      // Set initial directory and filter for file extension 
      dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
      // Only .tif files can be picked, matching the "*.tif" search Get_File uses to list the
      // neighbouring images.
      dlg.Filter           = "Image files (*.tif)|*.tif";
      dlg.RestoreDirectory = true;
      
      // Display OpenFileDialog by calling ShowDialog method 
      Nullable<bool> result = dlg.ShowDialog();
      
      // Process data if dialog returns an OK result 
      // and files are present. 
      if (result == true) { Get_File(dlg.FileName); }
    }


    private void Export_File(object sender, RoutedEventArgs e)
    {
      // Create SaveFileDialog 
      SaveFileDialog dlg = new SaveFileDialog();

      // Set initial directory and filter for file extension 
      dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
      // The selected frame is written out as a single-frame PNG.
      dlg.Filter           = "Image files (*.png)|*.png";
      dlg.RestoreDirectory = true;

      // Display SaveFileDialog by calling ShowDialog method 
      Nullable<bool> result = dlg.ShowDialog();

      // Process data if dialog returns an OK result
      // and files are present.
      if (result == true) 
      { 
        PngBitmapEncoder image_output = new PngBitmapEncoder();
        // Exports the frame currently selected in Frames_ListBox, not a composite of all frames.
        image_output.Frames.Add(BitmapFrame.Create(MyTiffBitmapDecoder.Frames[Frames_ListBox.SelectedIndex]));
        // FileMode.Create overwrites an existing file of the same name, which the save dialog has
        // already let the user confirm.
        FileStream     Write_File     = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.Write);
        image_output.Save(Write_File);
        Write_File.Close();
      }
    }


    private void Close_File(object sender, RoutedEventArgs e)
    {
      // Passing -1 falls outside every frame range in GoToFrame, so it only unchecks the
      // first/last items and clears the viewer.
      GoToFrame(-1);
      // An empty Frames_TextBox tells Get_Image that no stream is open, so the next load will not
      // close the stream again.
      Frames_TextBox.Text = "";
      Frames_ListBox.Items.Clear();
      Frames_ComboBox.Items.Clear();
      Images_ComboBox.Items.Clear();
      // Disabling resets the title and hides the overlay and zoom toolbar before the stream is
      // closed below.
      Set_Items_IsEnabled(false);
      MyFileStream.Close();
    }


    /// <summary>
    /// Lists every .tif in the chosen file's folder so the user can step between neighbouring
    /// images; setting SelectedItem raises Images_ComboBox_SelectionChanged, which loads the chosen
    /// file.
    /// </summary>
    internal void Get_File(String FileName)
    {
      ImageDirectory = System.IO.Path.GetDirectoryName(FileName);
      IEnumerable<String> Files = Directory.EnumerateFiles(ImageDirectory, "*.tif");
      Images_ComboBox.Items.Clear();
      // Substring removes the folder plus one separator character, so "dir\a.tif" with folder
      // "dir" becomes "a.tif".
      foreach (String f in Files) Images_ComboBox.Items.Add(f.Substring(ImageDirectory.Length+1));
      Images_ComboBox.SelectedItem = System.IO.Path.GetFileName(FileName);
    }


    /// <summary>
    /// Sets the title and the enabled state of every file-dependent control to state, then refines
    /// the image-navigation controls by the current position and the frames panel by the frame
    /// count. It reads MyStream and MyTiffBitmapDecoder, so a file must have been loaded at least
    /// once before any call.
    /// </summary>
    private void Set_Items_IsEnabled(Boolean state)
    {
      if (state)
      {
        this.Title                = System.IO.Path.GetFileName(MyFileStream.Name) + " - Micrograph";
        Overlay_Grid.Visibility   = Visibility.Visible;
        Zoom_Toolbar.Visibility   = Visibility.Visible;
      }
      else
      {
        this.Title                = "Micrograph";
        Overlay_Grid.Visibility   = Visibility.Hidden;
        Zoom_Toolbar.Visibility   = Visibility.Hidden;
      }

      Export_MenuItem.IsEnabled   = state;
      Close_MenuItem.IsEnabled    = state;

      Zoom_Actual_Size_Menuitem.IsEnabled = state;
      Zoom_In_Menuitem.IsEnabled          = state;
      Zoom_In_Button.IsEnabled            = state;
      Zoom_Out_Menuitem.IsEnabled         = state;
      Zoom_Out_Button.IsEnabled           = state;
      Zoom_ComboBox.IsEnabled             = state;
      Zoom_ComboBox.SelectedIndex         = 0;

      Metadata_MenuItem.IsEnabled    = state;

      First_Image_MenuItem.IsChecked     = false;
      First_Image_MenuItem.IsEnabled     = state;
      Previous_Image_MenuItem.IsEnabled  = state;
      Previous_Image_Button.IsEnabled    = state;
      Images_ComboBox.IsEnabled          = state;
      Next_Image_Button.IsEnabled        = state;
      Next_Image_MenuItem.IsEnabled      = state;
      Last_Image_MenuItem.IsChecked      = false;
      Last_Image_MenuItem.IsEnabled      = state;
      
      First_Frame_MenuItem.IsChecked     = false;
      First_Frame_MenuItem.IsEnabled     = state;
      Previous_Frame_MenuItem.IsEnabled  = state;
      Previous_Frame_Button.IsEnabled    = state;
      Frames_ListBox.IsEnabled           = state;
      Frames_ComboBox.IsEnabled          = state;
      Next_Frame_Button.IsEnabled        = state;
      Next_Frame_MenuItem.IsEnabled      = state;
      Last_Frame_MenuItem.IsChecked      = false;
      Last_Frame_MenuItem.IsEnabled      = state;


      // Positions are taken from Images_ComboBox, whose selection is the image just loaded.
      int ImageFirstIndex = 0;
      int ImageLastIndex  = Images_ComboBox.Items.Count-1;
      int ImageCurrentIndex = Images_ComboBox.SelectedIndex;

      // With 5 images and index 0, this branch checks First and disables First/Previous; index 2
      // takes the middle branch, index 4 the last.
      if ( (ImageCurrentIndex == ImageFirstIndex) && (ImageCurrentIndex != ImageLastIndex) )
      {
        First_Image_MenuItem.IsChecked     = true;
        First_Image_MenuItem.IsEnabled     = false;
        Previous_Image_MenuItem.IsEnabled  = false;
        Previous_Image_Button.IsEnabled    = false;
        Images_ComboBox.IsEnabled          = true;
        Next_Image_Button.IsEnabled        = true;
        Next_Image_MenuItem.IsEnabled      = true;
        Last_Image_MenuItem.IsChecked      = false;
        Last_Image_MenuItem.IsEnabled      = true;
      }
      else if ( (ImageCurrentIndex > ImageFirstIndex ) && (ImageCurrentIndex < ImageLastIndex ) )
      {
        First_Image_MenuItem.IsChecked     = false;
        First_Image_MenuItem.IsEnabled     = true;
        Previous_Image_MenuItem.IsEnabled  = true;
        Previous_Image_Button.IsEnabled    = true;
        Images_ComboBox.IsEnabled          = true;
        Next_Image_Button.IsEnabled        = true;
        Next_Image_MenuItem.IsEnabled      = true;
        Last_Image_MenuItem.IsChecked      = false;
        Last_Image_MenuItem.IsEnabled      = true;
      }
      else if ( (ImageCurrentIndex == ImageLastIndex) && (ImageCurrentIndex != ImageFirstIndex) )
      {
        First_Image_MenuItem.IsChecked     = false;
        First_Image_MenuItem.IsEnabled     = true;
        Previous_Image_MenuItem.IsEnabled  = true;
        Previous_Image_Button.IsEnabled    = true;
        Images_ComboBox.IsEnabled          = true;
        Next_Image_Button.IsEnabled        = false;
        Next_Image_MenuItem.IsEnabled      = false;
        Last_Image_MenuItem.IsChecked      = true;
        Last_Image_MenuItem.IsEnabled      = false;
      }
      else
      {
        // A single image (first equals last) or no selection lands here; the enable flags keep the
        // plain state set above.
        First_Image_MenuItem.IsChecked     = false;
        Last_Image_MenuItem.IsChecked      = false;
      }


      // Only images with more than one frame open the frames panel and navigation toolbar; a
      // single-frame image collapses both and disables the Panels and Toolbars menu items.
      if ( MyTiffBitmapDecoder.Frames.Count > 1 )
      {
        Frames_Grid.Visibility = Visibility.Visible;
        // 176 pixels leaves room for the 128-pixel thumbnails built in Get_Image.
        Images_Grid.ColumnDefinitions[0].Width = new GridLength(176, GridUnitType.Pixel);
        Frames_Panel_Menuitem.IsChecked        = true;
        Frames_Button.IsChecked                = true;
        Navigation_Toolbar_Menuitem.IsChecked  = true;
        Navigation_Toolbar.Visibility          = Visibility.Visible;
        Panels_Menuitem.IsChecked              = false;
        Panels_Menuitem.IsEnabled              = true;
        Toolbars_Menuitem.IsChecked            = false;
        Toolbars_Menuitem.IsEnabled            = true;
      }
      else
      {
        Frames_Grid.Visibility = Visibility.Collapsed;
        Images_Grid.ColumnDefinitions[0].Width = new GridLength(0, GridUnitType.Pixel);
        Frames_Panel_Menuitem.IsChecked        = false;
        Frames_Button.IsChecked                = false;
        Navigation_Toolbar_Menuitem.IsChecked  = false;
        Navigation_Toolbar.Visibility          = Visibility.Collapsed;
        Panels_Menuitem.IsChecked              = true;
        Panels_Menuitem.IsEnabled              = false;
        Toolbars_Menuitem.IsChecked            = false;
        Toolbars_Menuitem.IsEnabled            = false;
      }

      // These follow state directly, so the zoom toolbar and overlay show as checked exactly when
      // a file is loaded.
      Zoom_Toolbar_Menuitem.IsChecked        = state;
      Overlay_Panel_Menuitem.IsChecked       = state;
      Overlay_Button.IsChecked               = state;
    }

    /// <summary>
    /// Fills the overlay text blocks from XMP entries of MyMetadata. Concatenating with "" turns a
    /// missing query result into an empty string, and working distance and voltage are shown as
    /// value then unit.
    /// </summary>
    private void Set_Overlay_Content(Boolean state)
    {
      Signal_TextBlock.Text             = "" + MyMetadata.GetQuery("/ifd/XMP/Images/{ushort=0}/SignalName");
      Magnification_TextBlock.Text      = "" + MyMetadata.GetQuery("/ifd/XMP/Mag");
      Working_Distance_TextBlock.Text   = "" + MyMetadata.GetQuery("/ifd/XMP/WD/value") + " " + MyMetadata.GetQuery("/ifd/XMP/WD/Unit");
      Acceleration_Voltage_TextBlock.Text = "" + MyMetadata.GetQuery("/ifd/XMP/HV/value") + " " + MyMetadata.GetQuery("/ifd/XMP/HV/Unit");
    }

    /// <summary>
    /// One row of the metadata grids: a label in Property and a display string in Value.
    /// </summary>
    public class DataObject
    {
      public string Property { get; set; }
      public string Value { get; set; }
    }

    /// <summary>
    /// Builds three lists of Property/Value rows from MyMetadata and the decoder and binds each to
    /// its DataGrid. New collections replace the old sources on every call, so rows from the
    /// previous frame never remain.
    /// </summary>
    private void Set_Tags_Content(Boolean state)
    {
      ObservableCollection<DataObject> list = new ObservableCollection<DataObject>();
      // First grid: XMP entries, with the unit read from the metadata placed in the label.
      list.Add(new DataObject() { Property = "High Voltage (" + MyMetadata.GetQuery("/ifd/XMP/HV/Unit") + ")", Value = "" + MyMetadata.GetQuery("/ifd/XMP/HV/value") });
      list.Add(new DataObject() { Property = "Working Distance (" + MyMetadata.GetQuery("/ifd/XMP/WD/Unit") + ")", Value = "" + MyMetadata.GetQuery("/ifd/XMP/WD/value") });
      list.Add(new DataObject() { Property = "Magnification", Value = "" + MyMetadata.GetQuery("/ifd/XMP/Mag") });
      list.Add(new DataObject() { Property = "Creator Tool", Value = "" + MyMetadata.GetQuery("/ifd/XMP/CreatorTool") });
      list.Add(new DataObject() { Property = "Create Date", Value = "" + MyMetadata.GetQuery("/ifd/XMP/CreateDate") });
      list.Add(new DataObject() { Property = "Pixel Size X", Value = "" + MyMetadata.GetQuery("/ifd/XMP/PixelSizeX") });
      list.Add(new DataObject() { Property = "Pixel Size Y", Value = "" + MyMetadata.GetQuery("/ifd/XMP/PixelSizeY") });
      list.Add(new DataObject() { Property = "Signal Name", Value = "" + MyMetadata.GetQuery("/ifd/XMP/Images/{ushort=0}/SignalName") });
      PE_Metadata_dataGrid.ItemsSource = list;

      ObservableCollection<DataObject> list2 = new ObservableCollection<DataObject>();
      // Second grid: raw TIFF directory tags, queried by tag number; the label next to each number
      // names the tag.
      list2.Add(new DataObject() { Property = "New Subfile Type", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=254}") });
      list2.Add(new DataObject() { Property = "Image Width", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=256}") });
      list2.Add(new DataObject() { Property = "Image Length", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=257}") });
      list2.Add(new DataObject() { Property = "Bits Per Sample", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=258}") });
      list2.Add(new DataObject() { Property = "Compression", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=259}") });
      list2.Add(new DataObject() { Property = "Photometric Interpretation", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=262}") });
      list2.Add(new DataObject() { Property = "Strip Offsets", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=273}") });
      list2.Add(new DataObject() { Property = "Samples Per Pixel", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=277}") });
      list2.Add(new DataObject() { Property = "Rows Per Strip", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=278}") });
      list2.Add(new DataObject() { Property = "Strip Byte Counts", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=279}") });
      list2.Add(new DataObject() { Property = "X Resolution", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=282}") });
      list2.Add(new DataObject() { Property = "Y Resolution", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=283}") });
      list2.Add(new DataObject() { Property = "Resolution Unit", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=296}") });
      list2.Add(new DataObject() { Property = "Software", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=305}") });
      list2.Add(new DataObject() { Property = "DateTime", Value = "" + MyMetadata.GetQuery("/ifd/{ushort=306}") });
      IFD_Metadata_dataGrid.ItemsSource = list2;

      ObservableCollection<DataObject> list3 = new ObservableCollection<DataObject>();
      // Third grid: the BitmapMetadata convenience properties, where ?? or "" + keeps a null from
      // reaching the grid.
      list3.Add(new DataObject() { Property = "Title", Value = MyMetadata.Title?? "" });
      list3.Add(new DataObject() { Property = "Subject", Value = MyMetadata.Subject ?? "" });
      list3.Add(new DataObject() { Property = "Rating", Value = "" + MyMetadata.Rating });
      list3.Add(new DataObject() { Property = "Keywords", Value = "" + MyMetadata.Keywords });
      list3.Add(new DataObject() { Property = "Comment", Value = MyMetadata.Comment ?? "" });
      list3.Add(new DataObject() { Property = "Author", Value = "" + MyMetadata.Author });
      list3.Add(new DataObject() { Property = "Date Taken", Value = MyMetadata.DateTaken ?? "" });
      list3.Add(new DataObject() { Property = "Application Name", Value = MyMetadata.ApplicationName ?? "" });
      list3.Add(new DataObject() { Property = "Copyright", Value = MyMetadata.Copyright ?? "" });
      list3.Add(new DataObject() { Property = "Location", Value = MyMetadata.Location ?? "" });
      list3.Add(new DataObject() { Property = "Camera Manufacturer", Value = MyMetadata.CameraManufacturer ?? "" });
      list3.Add(new DataObject() { Property = "Camera Model", Value = MyMetadata.CameraModel ?? "" });
      // Size, DPI and palette rows always describe frame 0, whichever frame is on screen.
      list3.Add(new DataObject() { Property = "Pixel Width", Value = "" + MyTiffBitmapDecoder.Frames[0].PixelWidth });
      list3.Add(new DataObject() { Property = "Pixel Height", Value = "" + MyTiffBitmapDecoder.Frames[0].PixelHeight });
      list3.Add(new DataObject() { Property = "Dpi X", Value = "" + MyTiffBitmapDecoder.Frames[0].DpiX });
      list3.Add(new DataObject() { Property = "Dpi Y", Value = "" + MyTiffBitmapDecoder.Frames[0].DpiY });
      list3.Add(new DataObject() { Property = "Width", Value = "" + MyTiffBitmapDecoder.Frames[0].Width });
      list3.Add(new DataObject() { Property = "Height", Value = "" + MyTiffBitmapDecoder.Frames[0].Height });
      list3.Add(new DataObject() { Property = "Palette", Value = "" + MyTiffBitmapDecoder.Frames[0].Palette });
      list3.Add(new DataObject() { Property = "Format", Value = MyMetadata.Format ?? "" });
      list3.Add(new DataObject() { Property = "Is Fixed Size", Value = "" + MyMetadata.IsFixedSize });
      list3.Add(new DataObject() { Property = "Is Frozen", Value = "" + MyMetadata.IsFrozen });
      list3.Add(new DataObject() { Property = "Is Read Only", Value = "" + MyMetadata.IsReadOnly });
      list3.Add(new DataObject() { Property = "Is Sealed", Value = "" + MyMetadata.IsSealed });
      list3.Add(new DataObject() { Property = "Has Animated Properties", Value = "" + MyTiffBitmapDecoder.Frames[0].HasAnimatedProperties });
      list3.Add(new DataObject() { Property = "Is Downloading", Value = "" + MyTiffBitmapDecoder.Frames[0].IsDownloading });
      Tiff_Metadata_dataGrid.ItemsSource = list3;
    }

    /// <summary>
    /// Merges the first four frames into one BGRA colour image, treating frames 0, 1 and 2 as blue,
    /// green and red channels. Each source frame is copied at two bytes per pixel, so all four must
    /// be 16-bit single-channel frames of the size of frame 0.
    /// </summary>
    private BitmapSource GetColourBitmapSource()
    {
      BitmapSource FrameB = MyTiffBitmapDecoder.Frames[0];
      BitmapSource FrameG = MyTiffBitmapDecoder.Frames[1];
      BitmapSource FrameR = MyTiffBitmapDecoder.Frames[2];
      BitmapSource FrameA = MyTiffBitmapDecoder.Frames[3];
      // Two bytes per pixel for each 16-bit channel buffer, four bytes per pixel for the packed
      // output.
      Byte[] B = new Byte[2 * FrameB.PixelWidth * FrameB.PixelHeight];
      Byte[] G = new Byte[2 * FrameG.PixelWidth * FrameG.PixelHeight];
      Byte[] R = new Byte[2 * FrameR.PixelWidth * FrameR.PixelHeight];
      Byte[] A = new Byte[2 * FrameA.PixelWidth * FrameA.PixelHeight];
      Byte[] BGRA = new Byte[4 * FrameB.PixelWidth * FrameB.PixelHeight];
      FrameB.CopyPixels(B, 2 * FrameB.PixelWidth, 0);
      FrameG.CopyPixels(G, 2 * FrameG.PixelWidth, 0);
      FrameR.CopyPixels(R, 2 * FrameR.PixelWidth, 0);
      FrameA.CopyPixels(A, 2 * FrameA.PixelWidth, 0);
      for ( int y = 0; y < FrameB.PixelHeight; y++ )
      {
        for ( int x = 0; x < FrameB.PixelWidth; x++ )
        {
          // Only the second byte of each two-byte sample is kept; for pixel x=1, y=0 the source
          // byte is 2*1+1 = 3 and the target is BGRA[4].
          BGRA[4 * ( y * FrameB.PixelWidth + x )    ] = B[2 * (y * FrameB.PixelWidth + x) + 1]; // Blue
          BGRA[4 * ( y * FrameG.PixelWidth + x ) + 1] = G[2 * (y * FrameG.PixelWidth + x) + 1]; // Green
          BGRA[4 * ( y * FrameR.PixelWidth + x ) + 2] = R[2 * (y * FrameR.PixelWidth + x) + 1]; // Red
          // Alpha is set opaque for every pixel, so the data read from frame 3 does not reach the
          // result.
          BGRA[4 * ( y * FrameB.PixelWidth + x ) + 3] = 255; // Alpha
        }
      }
      return BitmapSource.Create(FrameB.PixelWidth, FrameB.PixelHeight, FrameB.DpiX, FrameB.DpiY, PixelFormats.Bgra32, BitmapPalettes.WebPalette, BGRA, 4 * FrameB.PixelWidth);
    }


    //  NAVIGATION
    private void FirstImage(object sender, RoutedEventArgs e)
    {
      // Each of these image commands only moves the combo selection;
      // Images_ComboBox_SelectionChanged does the loading.
      Images_ComboBox.SelectedIndex = 0;
    }

    private void PreviousImage(object sender, RoutedEventArgs e)
    {
      // Set_Items_IsEnabled disables Previous on the first image and Next on the last, which keeps
      // these steps inside the list.
      Images_ComboBox.SelectedIndex--;
    }

    private void NextImage(object sender, RoutedEventArgs e)
    {
      Images_ComboBox.SelectedIndex++;
    }

    private void LastImage(object sender, RoutedEventArgs e)
    {
      Images_ComboBox.SelectedIndex = Images_ComboBox.Items.Count-1;
    }


    /// <summary>
    /// Rebuilds the full path from ImageDirectory and the selected name. A null selection, as when
    /// the list is cleared, adds "" and yields the bare folder, which File.Exists rejects, so
    /// nothing is loaded.
    /// </summary>
    private void Images_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      String FileName = System.IO.Path.Combine(ImageDirectory, Images_ComboBox.SelectedItem + "");
      if ( File.Exists(FileName) ) Get_Image(FileName);
    }


    /// <summary>
    /// Loads one TIFF: closes the previous stream when one is open, decodes every frame, and adds a
    /// 128-pixel thumbnail with its signal name to Frames_ListBox and the name to Frames_ComboBox.
    /// It then enables the controls and selects frame 0, which shows the frame through GoToFrame.
    /// </summary>
    private void Get_Image(String FileName)
    {
      // clean memory:
      if (Frames_TextBox.Text != "")
      {
        while (Frames_ListBox.Items.Count > 0) Frames_ListBox.Items.RemoveAt(0);
        // A non-empty Frames_TextBox means an earlier Get_Image opened a stream that is still
        // open; Close_File clears the text after closing it.
        MyFileStream.Close();
      }

      MyFileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
      // OnLoad caching decodes the frames when the decoder is created; PreservePixelFormat keeps
      // the stored pixel format, which the two-byte copies in GetColourBitmapSource depend on.
      MyTiffBitmapDecoder = new TiffBitmapDecoder(MyFileStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

      Frames_ComboBox.Items.Clear();
      Frames_ListBox.Items.Clear();
      Frames_TextBox.Text = System.IO.Path.GetFileName(MyFileStream.Name);

      for ( int frame = 0; frame < MyTiffBitmapDecoder.Frames.Count; frame++ )
      {
        StackPanel        MyItem        = new StackPanel();
        // Insert at frame keeps list position equal to frame index, which GoToFrame and
        // Export_File rely on.
        Frames_ListBox.Items.Insert(frame, MyItem);
        MyItem.HorizontalAlignment      = HorizontalAlignment.Stretch;

        TransformedBitmap ThumbFrame    = new TransformedBitmap();
        ThumbFrame.BeginInit();
        ThumbFrame.Source               = MyTiffBitmapDecoder.Frames[frame];
        // Both axes use 128 over the pixel width, so the thumbnail keeps its aspect ratio; a
        // 1024-pixel-wide frame scales by 0.125 to 128 pixels.
        ThumbFrame.Transform            = new ScaleTransform(128.0/MyTiffBitmapDecoder.Frames[frame].PixelWidth, 
			                                                     128.0/MyTiffBitmapDecoder.Frames[frame].PixelWidth);
        ThumbFrame.EndInit();
        Image MyList                    = new Image();
        MyList.Source                   = ThumbFrame;
        MyItem.Children.Add(MyList);
        MyList.HorizontalAlignment      = HorizontalAlignment.Stretch;
        MyList.Width                    = 128;

        Label Signal_Name               = new Label();
        MyItem.Children.Add(Signal_Name);
        Signal_Name.HorizontalAlignment = HorizontalAlignment.Center;
        // MyMetadata is overwritten for each frame, so after the loop it holds the last frame's
        // copy until GoToFrame replaces it.
        MyMetadata                      = (BitmapMetadata)MyTiffBitmapDecoder.Frames[frame].Metadata.Clone();
        Signal_Name.Content             = MyMetadata.GetQuery("/ifd/XMP/Images/{ushort=0}/SignalName");
        Frames_ComboBox.Items.Add(Signal_Name.Content);
      }
      // The decoder and list are complete by now, so the frame count and image position read
      // inside are current.
      Set_Items_IsEnabled(true);
      // The list was just cleared, so this is a real change and raises
      // Frames_Listbox_SelectionChanged, which calls GoToFrame(0).
      Frames_ListBox.SelectedIndex = 0;
    }


    //  NAVIGATION
    private void GoToFrame(int Frame)
    {
      int FrameFirstIndex = 0;
      int FrameLastIndex  = Frames_ListBox.Items.Count-1;

      // Same position logic as the image branches in Set_Items_IsEnabled: with 4 frames, 0 is
      // first, 1 and 2 are middle and 3 is last.
      if ( (Frame == FrameFirstIndex) && (Frame != FrameLastIndex) )
      {
        First_Frame_MenuItem.IsChecked     = true;
        First_Frame_MenuItem.IsEnabled     = false;
        Previous_Frame_MenuItem.IsEnabled  = false;
        Previous_Frame_Button.IsEnabled    = false;
        Frames_ListBox.IsEnabled           = true;
        Frames_ListBox.SelectedIndex       = FrameFirstIndex;
        Frames_ComboBox.IsEnabled          = true;
        Frames_ComboBox.SelectedIndex      = FrameFirstIndex;
        Next_Frame_Button.IsEnabled        = true;
        Next_Frame_MenuItem.IsEnabled      = true;
        Last_Frame_MenuItem.IsChecked      = false;
        Last_Frame_MenuItem.IsEnabled      = true;
      }
      else if ( (Frame > FrameFirstIndex) && (Frame < FrameLastIndex) )
      {
        First_Frame_MenuItem.IsChecked     = false;
        First_Frame_MenuItem.IsEnabled     = true;
        Previous_Frame_MenuItem.IsEnabled  = true;
        Previous_Frame_Button.IsEnabled    = true;
        Frames_ListBox.IsEnabled           = true;
        Frames_ListBox.SelectedIndex       = Frame;
        Frames_ComboBox.IsEnabled          = true;
        Frames_ComboBox.SelectedIndex      = Frame;
        Next_Frame_Button.IsEnabled        = true;
        Next_Frame_MenuItem.IsEnabled      = true;
        Last_Frame_MenuItem.IsChecked      = false;
        Last_Frame_MenuItem.IsEnabled      = true;
      }
      else if ( (Frame == FrameLastIndex) && (Frame != FrameFirstIndex) )
      {
        First_Frame_MenuItem.IsChecked     = false;
        First_Frame_MenuItem.IsEnabled     = true;
        Previous_Frame_MenuItem.IsEnabled  = true;
        Previous_Frame_Button.IsEnabled    = true;
        Frames_ListBox.IsEnabled           = true;
        Frames_ListBox.SelectedIndex       = FrameLastIndex;
        Frames_ComboBox.IsEnabled          = true;
        Frames_ComboBox.SelectedIndex      = FrameLastIndex;
        Next_Frame_Button.IsEnabled        = false;
        Next_Frame_MenuItem.IsEnabled      = false;
        Last_Frame_MenuItem.IsChecked      = true;
        Last_Frame_MenuItem.IsEnabled      = false;
      }
      else
      {
        First_Frame_MenuItem.IsChecked     = false;
        Last_Frame_MenuItem.IsChecked      = false;
      }


      // Any index inside the list updates viewer, overlay and grids; -1 from a cleared selection
      // only blanks the viewer.
      if ( (Frame >= FrameFirstIndex) && (Frame <= FrameLastIndex) )
      {
        MyImageViewer.Source = MyTiffBitmapDecoder.Frames[Frame];

        // The copy is taken before the overlay and grid are filled, since both read MyMetadata.
        MyMetadata                         = (BitmapMetadata)MyTiffBitmapDecoder.Frames[Frame].Metadata.Clone();
        Set_Overlay_Content(true);

        Set_Tags_Content(true);
      }
      else
      {
        MyImageViewer.Source = null;
      }
    }


    //  NAVIGATION
    private void FirstFrame(object sender, RoutedEventArgs e)
    {
      GoToFrame(0);
    }

    private void PreviousFrame(object sender, RoutedEventArgs e)
    {
      // Previous and Next step from the list selection; GoToFrame disables them at the ends.
      GoToFrame(Frames_ListBox.SelectedIndex-1);
    }

    private void NextFrame(object sender, RoutedEventArgs e)
    {
      GoToFrame(Frames_ListBox.SelectedIndex+1);
    }

    private void LastFrame(object sender, RoutedEventArgs e)
    {
      GoToFrame(Frames_ListBox.Items.Count-1);
    }


    private void Frames_Listbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Both the list and the combo route here, so picking a frame in either control keeps the
      // other in step.
      GoToFrame(Frames_ListBox.SelectedIndex);
    }

    private void Frames_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      GoToFrame(Frames_ComboBox.SelectedIndex);
    }


    // TOOLBARS
    private void Toggle_Panels_Toolbar_Visibility(object sender, RoutedEventArgs e)
    {
      // Only Visible and Collapsed are handled; a toolbar left Hidden matches neither case and
      // does not change.
      switch ( Panels_Toolbar.Visibility )
      {
      // fade out
        case Visibility.Visible:
        {
          Panels_Toolbar.Visibility               = Visibility.Collapsed;
          break;
        }
      // fade in
        case Visibility.Collapsed:
        {
          // Showing any toolbar unchecks and re-enables Toolbars_Menuitem, so it can again be used
          // to hide all toolbars.
          Toolbars_Menuitem.IsChecked             = false;
          Toolbars_Menuitem.IsEnabled             = true;
          Panels_Toolbar.Visibility               = Visibility.Visible;
          break;
        }
      }
    }

    // TOOLBARS
    private void Toggle_Navigation_Toolbar_Visibility(object sender, RoutedEventArgs e)
    {
      switch ( Navigation_Toolbar.Visibility )
      {
      // fade out
        case Visibility.Visible:
        {
          Navigation_Toolbar.Visibility           = Visibility.Collapsed;
          break;
        }
      // fade in
        case Visibility.Collapsed:
        {
          Toolbars_Menuitem.IsChecked             = false;
          Toolbars_Menuitem.IsEnabled             = true;
          Navigation_Toolbar.Visibility           = Visibility.Visible;
          break;
        }
      }
    }

    // TOOLBARS
    private void Toggle_Zoom_Toolbar_Visibility(object sender, RoutedEventArgs e)
    {
      switch ( Zoom_Toolbar.Visibility )
      {
      // fade out
        case Visibility.Visible:
        {
          Zoom_Toolbar.Visibility           = Visibility.Collapsed;
          break;
        }
      // fade in
        case Visibility.Collapsed:
        {
          Toolbars_Menuitem.IsChecked             = false;
          Toolbars_Menuitem.IsEnabled             = true;
          Zoom_Toolbar.Visibility           = Visibility.Visible;
          break;
        }
      }
    }

    // PANELS
    private void Toggle_Frames_Visibility(object sender, RoutedEventArgs e)
    {
      // Collapsing the frames grid also sets column 0 to zero width so the image area takes the
      // space; showing it restores 176 pixels.
      switch ( Frames_Grid.Visibility )
      {
      // fade out
        case Visibility.Visible:
        {
          Frames_Panel_Menuitem.IsChecked         = false;
          Frames_Button.IsChecked                 = false;
          Frames_Grid.Visibility                  = Visibility.Collapsed;
          Images_Grid.ColumnDefinitions[0].Width  = new GridLength(0, GridUnitType.Pixel);
          break;
        }
      // fade in
        case Visibility.Collapsed:
        {
          Frames_Panel_Menuitem.IsChecked         = true;
          Frames_Button.IsChecked                 = true;
          Panels_Menuitem.IsChecked               = false;
          Panels_Menuitem.IsEnabled               = true;
          Panels_Menuitem.IsChecked               = false;
          Images_Grid.ColumnDefinitions[0].Width  = new GridLength(176, GridUnitType.Pixel);
          Frames_Grid.Visibility                  = Visibility.Visible;
          break;
        }
      }
    }


    // PANELS
    private void Toggle_Overlay_Visibility(object sender, RoutedEventArgs e)
    {
      // Set_Items_IsEnabled(false) leaves the overlay Hidden rather than Collapsed, and in that
      // state this toggle matches no case.
      switch ( Overlay_Grid.Visibility )
      {
      // fade out
        case Visibility.Visible:
        {
          Overlay_Panel_Menuitem.IsChecked        = false;
          Overlay_Button.IsChecked                = false;
          Overlay_Grid.Visibility                 = Visibility.Collapsed;
          break;
        }
      // fade in
        case Visibility.Collapsed:
        {
          // Showing any single panel re-enables Panels_Menuitem and unchecks it, so it can hide
          // all panels again.
          Overlay_Panel_Menuitem.IsChecked        = true;
          Overlay_Button.IsChecked                = true;
          Panels_Menuitem.IsChecked               = false;
          Panels_Menuitem.IsEnabled               = true;
          Overlay_Grid.Visibility                 = Visibility.Visible;
          break;
        }
      }
    }


    // PANELS
    private void Toggle_Tools_Visibility(object sender, RoutedEventArgs e)
    {
      // Same show/hide pattern as the other panels, for the tools toolbar and its menu and button
      // checks.
      switch ( Tools_ToolBar.Visibility )
      {
      // fade out
        case Visibility.Visible:
        {
          Tools_Panel_Menuitem.IsChecked          = false;
          Tools_Button.IsChecked                  = false;
          Tools_ToolBar.Visibility                = Visibility.Collapsed;
          break;
        }
      // fade in
        case Visibility.Collapsed:
        {
          Tools_Panel_Menuitem.IsChecked          = true;
          Tools_Button.IsChecked                  = true;
          Panels_Menuitem.IsChecked               = false;
          Panels_Menuitem.IsEnabled               = true;
          Tools_ToolBar.Visibility                = Visibility.Visible;
          break;
        }
      }
    }

    // PANELS
    private void Toggle_Metadata_StackPanel_Visibility(object sender, RoutedEventArgs e)
    {
      // Showing the metadata panel opens column 2 at 340 pixels and widens the window by that
      // column's current ActualWidth, under manual sizing.
      switch ( Metadata_StackPanel.Visibility )
      {
      // fade out
        case Visibility.Visible:
        {
          Metadata_StackPanel.Visibility         = Visibility.Collapsed;
          Images_Grid.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Pixel);
          Metadata_MenuItem.IsChecked            = false;
          Metadata_Button.IsChecked              = false;
          break;
        }
      // fade in
        case Visibility.Collapsed:
        {
          Metadata_StackPanel.Visibility         = Visibility.Visible;
          Images_Grid.ColumnDefinitions[2].Width = new GridLength(340, GridUnitType.Pixel);
          Metadata_MenuItem.IsChecked            = true;
          Metadata_Button.IsChecked              = true;
          // Manual sizing is set before changing Width, and ScaleToContent is unchecked and
          // re-enabled to match it.
          Main_Window.SizeToContent              = SizeToContent.Manual;
          Main_Window.Width                      = Main_Window.ActualWidth + Images_Grid.ColumnDefinitions[2].ActualWidth;
          Panels_Menuitem.IsEnabled              = true;
          Panels_Menuitem.IsChecked              = false;
          ScaleToContent_Menuitem.IsChecked      = false;
          ScaleToContent_Menuitem.IsEnabled      = true;
          break;
        }
      }
    }


    // PANELS
    private void Toggle_Panels_Visibility(object sender, RoutedEventArgs e)  // from submenu only
    {
      if ( Panels_Menuitem.IsChecked )
      {
        Panels_Menuitem.IsEnabled                  = false;
        Frames_Panel_Menuitem.IsChecked            = false;
        Frames_Button.IsChecked                    = false;
        Frames_Grid.Visibility                     = Visibility.Collapsed;
        Images_Grid.ColumnDefinitions[0].Width     = new GridLength(0, GridUnitType.Pixel);
        Overlay_Panel_Menuitem.IsChecked           = false;
        Overlay_Button.IsChecked                   = false;
        Overlay_Grid.Visibility                    = Visibility.Collapsed;
        Tools_Panel_Menuitem.IsChecked             = false;
        Tools_Button.IsChecked                     = false;
        Tools_ToolBar.Visibility                   = Visibility.Collapsed;
        Metadata_StackPanel.Visibility             = Visibility.Collapsed;
        Images_Grid.ColumnDefinitions[2].Width     = new GridLength(0, GridUnitType.Pixel);
        Metadata_MenuItem.IsChecked                = false;
        Metadata_Button.IsChecked                  = false;
      }
    }


    // PANELS
    private void Toggle_Toolbars_Visibility(object sender, RoutedEventArgs e)  // from submenu only
    {
      if ( Toolbars_Menuitem.IsChecked )
      {
        Toolbars_Menuitem.IsEnabled                = false;
        Panels_Toolbar_Menuitem.IsChecked          = false;
        Panels_Toolbar.Visibility                  = Visibility.Collapsed;
        Navigation_Toolbar_Menuitem.IsChecked      = false;
        Navigation_Toolbar.Visibility              = Visibility.Collapsed;
        Zoom_Toolbar_Menuitem.IsChecked            = false;
        Zoom_Toolbar.Visibility                    = Visibility.Collapsed;
      }
    }


    // WINDOW
    private void Toggle_ScaleToContent(object sender, RoutedEventArgs e)
    {
      // Flips only between Manual and WidthAndHeight; any other SizeToContent value is left as it
      // is.
      switch ( Main_Window.SizeToContent )
      {
        case System.Windows.SizeToContent.Manual:
        {
          Main_Window.SizeToContent               = SizeToContent.WidthAndHeight;
          break;
        }
        case System.Windows.SizeToContent.WidthAndHeight:
        {
          Main_Window.SizeToContent               = SizeToContent.Manual;
          break;
        }
      }
    }


    // ZOOM
    private void Zoom_Actual_Size(object sender, RoutedEventArgs e)
    {
      // These set the combo to fixed entries; Zoom_ComboBox_SelectionChanged applies the width and
      // the menu checks.
      Zoom_ComboBox.SelectedIndex = 4;
    }

    // ZOOM
    private void Zoom_To_Fit(object sender, RoutedEventArgs e)
    {
      Zoom_ComboBox.SelectedIndex = 0;
    }

    // ZOOM
    private void Zoom_In(object sender, RoutedEventArgs e)
    {
      // At fit (index 0) zooming in jumps to the first listed level larger than the current
      // displayed ratio; otherwise it steps one entry up, stopping at the last.
      if ( Zoom_ComboBox.SelectedIndex < Zoom_ComboBox.Items.Count-1 )
      {
        if ( Zoom_ComboBox.SelectedIndex == 0 )
        {
          Zoom_ComboBox.SelectedIndex = Get_Zoom_Index();
        }
        else
        {
          Zoom_ComboBox.SelectedIndex++;
        }
      }
    }

    // ZOOM
    private void Zoom_Out(object sender, RoutedEventArgs e)
    {
      if ( Zoom_ComboBox.SelectedIndex == 0 )
      {
        int Zoom_Index = Get_Zoom_Index();  // 0: no level is above the fitted size
        // From fit, the level just below the first larger one is chosen: a result of 3 selects 2,
        // while 0 (nothing larger) selects the last entry.
        Zoom_ComboBox.SelectedIndex = ( Zoom_Index == 0 ? Zoom_ComboBox.Items.Count : Zoom_Index ) - 1;
      }
      else
      {
        // Index 1 is the lowest explicit level; stepping below it would reach the fit entry, so it
        // stops there.
        if ( Zoom_ComboBox.SelectedIndex > 1 ) { Zoom_ComboBox.SelectedIndex--; }
      }
    }


    /// <summary>
    /// Returns the index of the first combo entry after index 0 whose Tag ratio exceeds the
    /// displayed ratio, or 0 when none does. With tags 0.25, 0.5 and 1 at indexes 1 to 3, a
    /// displayed ratio of 0.3 returns 2.
    /// </summary>
    private int Get_Zoom_Index()
    {
      int     Zoom_Index = 0;
      int     Found      = 0;
      double  Pixel_Ratio = Get_Pixel_Ratio();

      // Index 0 (fit) is skipped because the increment runs before the first test; the loop ends
      // at the first match or the last entry.
      while ( (Found == 0) && (Zoom_Index < Zoom_ComboBox.Items.Count-1) )
      {
        Zoom_Index++;
        if ( Pixel_Ratio < Convert.ToDouble( ((ComboBoxItem)Zoom_ComboBox.Items[Zoom_Index]).Tag.ToString() ) )
        {
          Found = Zoom_Index;
        }
      }
      return Found;
    }

    // ZOOM
    private void Zoom_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Each entry's Tag is a ratio as text: "0" means fit, "1" actual size; all others are plain
      // levels for the menu checks.
      String Tag = (((ComboBoxItem)Zoom_ComboBox.SelectedItem).Tag).ToString();
      switch ( Tag )
      {
        case "0":
        {
          Zoom_Actual_Size_Menuitem.IsChecked = false;
          Zoom_Actual_Size_Menuitem.IsEnabled = true;
          Zoom_To_Fit_Menuitem.IsChecked      = true;
          Zoom_To_Fit_Menuitem.IsEnabled      = false;
          break;
        }
        case "1":
        {
          Zoom_Actual_Size_Menuitem.IsChecked = true;
          Zoom_Actual_Size_Menuitem.IsEnabled = false;
          Zoom_To_Fit_Menuitem.IsChecked      = false;
          Zoom_To_Fit_Menuitem.IsEnabled      = true;
          break;
        }
        default:
        {
          Zoom_Actual_Size_Menuitem.IsChecked = false;
          Zoom_Actual_Size_Menuitem.IsEnabled = true;
          Zoom_To_Fit_Menuitem.IsChecked      = false;
          Zoom_To_Fit_Menuitem.IsEnabled      = true;
          break;
        }
      }
      // The same Tag is parsed as a number to set the viewer width.
      Set_Pixel_Ratio( Convert.ToDouble(Tag) );
    }

    private void Set_Pixel_Ratio(double Pixel_Ratio)
    {
      // Ratio 0 copies Unscrolled_Image_Grid.Width; otherwise width is frame 0 pixel width times
      // ratio, so 1024 at 0.5 gives 512.
      if ( Pixel_Ratio == 0.0 )
      {
        MyImageViewer.Width = Unscrolled_Image_Grid.Width;
      }
      else
      {
        MyImageViewer.Width = Convert.ToInt32(MyTiffBitmapDecoder.Frames[0].PixelWidth * Pixel_Ratio);
      }
    }

    private double Get_Pixel_Ratio()
    {
      // Displayed width over frame 0 pixel width; 512 on a 1024-pixel frame gives 0.5.
      return ( ( MyImageViewer.ActualWidth / MyTiffBitmapDecoder.Frames[0].PixelWidth ) );
    }


    private void Show_Aboutbox(object sender, RoutedEventArgs e)
    {
      // Show opens the About window without blocking this one.
      About AboutWindow = new About();
      AboutWindow.Show();
    }


    private void MyRectange_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
      if ( e.LeftButton == System.Windows.Input.MouseButtonState.Pressed )
      {
        // The position is taken relative to Scrolled_Image_Grid only while the left button is
        // held.
        System.Windows.Point position = e.GetPosition(Scrolled_Image_Grid);
      }
    }

    private void Scale_Changed(object sender, SizeChangedEventArgs e)
    {
      // Converts the scale rectangle's width to a physical length: the displayed ratio gives
      // screen pixels per image pixel, PixelSizeX from the XMP entry is scaled by one million and
      // labelled µm.
      double ActualWidthRatio      = MyImageViewer.ActualWidth / MyTiffBitmapDecoder.Frames[0].PixelWidth;
      double ActualPhysicalPixSize  = Convert.ToDouble(MyMetadata.GetQuery("/ifd/XMP/PixelSizeX")) * 1000000.0;
      // With the viewer at 500 for a 1000-pixel frame (0.5), PixelSizeX 2e-9 (0.002) and a
      // 100-wide rectangle: 100 * 0.002 / 0.5 = 0.4 µm.
      double ActualScaleWidth       = Scale_Rectangle.ActualWidth * ActualPhysicalPixSize / ActualWidthRatio;
      String ActualScaleUnit        = "µm";

      // Rounded to three decimals before the unit is added.
      Scale_TextBlock.Text = "" + Math.Round(ActualScaleWidth,3) + " " + ActualScaleUnit;
    }
  }
}
