/*
 * Supplies the annotation tools for the image browser as WPF commands, plus delete, burn and
 * zone-rectangle helpers. Each Add method records the tool in _lastAnno and usually sets
 * _annotationChanged. It then passes an annotation with empty geometry to the viewer's
 * CreateAnnotation, using the current _LineColor, _FillColor and _FontSize. _annotationChanged is
 * read by BurnAnnotations(true) to decide whether a save-and-burn is needed. Rectangles given as
 * coordinate strings skip CreateAnnotation and go straight into the current layer, scaled for PDFs
 * from save resolution to render resolution. _DoubleDelete keeps both delete paths from running
 * twice at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Simple.ImageEdit;
using Simple.FileFunctions;
using Atalasoft.Imaging.WinControls;
using Atalasoft.Imaging;
using Atalasoft.Imaging.AdvancedDocClean.Drawing;
using Atalasoft.Imaging.ImageProcessing;
using Simple.Settings;
using Atalasoft.Annotate.Wpf;
using Atalasoft.Annotate.Wpf.Pdf;
using Atalasoft.Annotate;
using Atalasoft.Imaging.Codec;
using Atalasoft.dotImage.CommonDecoders;
using System.Windows.Media;
using System.Drawing;
using Atalasoft.Annotate.Pdf;
using Simple.FileEditor;
using Atalasoft.Utils.Geometry;
using Atalasoft.Imaging.AdvancedDocClean.Barcodes;
using Simple.ControlLibrary;
using Atalasoft.Imaging.Metadata;
using System.Windows.Input;
using System.Windows;
using System.Threading;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Windows.Threading;

namespace Simple.ImageControls.FileModel
{
    public partial class BrowserData : INotifyPropertyChanged
    {
        /// <summary>
        /// Callback signatures; OCRZoneChangedHandler carries a zone's x, y, width and height plus
        /// its field number.
        /// </summary>
        public delegate void ChangedEventHandler();
        public delegate void FileChangedHandler(string NewFile);
        public delegate void FileListUpdatedHandler();
        public delegate void FinishEventHandler(string EventText);
        public delegate void OCRClickHandler(string Result);
        public delegate void OCRZoneChangedHandler(int x, int y, int w, int h, int fieldNum);
        public delegate void PageChangedHandler(int NewPage);
        public delegate void SelectionRectDrawnHandler();
        public delegate void StartEventHandler(string EventText);

        /// <summary>
        /// Every read of this property builds a new SimpleCommand, enabled only while
        /// FileOrPageSelected(1, false, false) is true.
        /// </summary>
        public ICommand DeleteAllAnnotationsCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => FileOrPageSelected(1, false, false),
                    ExecuteDelegate = x =>
                    {
                        // A second invocation that arrives while the confirmation dialog is open
                        // returns here; the flag is cleared at the end whether or not the user
                        // confirmed.
                        if (_DoubleDelete)
                        {
                            return;
                        }

                        _DoubleDelete = true;

                        if (Dialogs.MsgBoxYesNo("All annotations on all pages in the document will be deleted. Are you sure?", "Delete All Annotations"))
                        {

                            // The undo copy is taken before the viewer is cleared and the file
                            // rewritten, so the deletion can be reverted.
                            CreateUndoFile(_DisplayFile);
                            ClearImage(true, true);


                            StatusMessage = "Deleting All Annotations in " + Files.GetFileName(_DisplayFile);

                            // The file is rewritten on a separate thread; status text and the
                            // refresh go back through ProgressDispatcher. _DoubleDelete is cleared
                            // as soon as the thread starts, not when it finishes.
                            Thread t = new Thread(() =>
                            {
                                annoEdit.DeleteAnnotations(_DisplayFile);
                                

                                ProgressDispatcher.BeginInvoke(new Action(() =>
                                {
                                    StatusMessage = "Delete Annotations Complete";

                                    // The file is reloaded only when the page thumbnail list is
                                    // empty and the user has not cancelled.
                                    if (ataThumbPage.Items.Count == 0 && !_CancelClicked)
                                    {
                                        RefreshFile();
                                    }
                                }));

                            });
                            // The apartment state has to be set before Start, because it cannot be
                            // changed once the thread runs.
                            t.SetApartmentState(ApartmentState.STA);
                            t.Name = "Delete Annotations";
                            t.Start();
                        }

                        _DoubleDelete = false;
                    }
                };
            }
        }

        /// <summary>
        /// Removes the viewer's active annotation, after a yes/no prompt unless prompt is false,
        /// and marks the document changed. It does nothing when no annotation is selected or a
        /// delete is already under way.
        /// </summary>
        void DeleteAnnotation(bool prompt = true)
        {
            if (AnnotationSelected() == true)
            {
                if (!_DoubleDelete)
                {
                    _DoubleDelete = true; //Form proccse the message twice on delete key??
                    bool delete = true;
                    if (prompt)
                    {
                        delete = Dialogs.MsgBoxYesNo("Delete selected annotations?", "Delete Annotations");
                    }

                    if (delete)
                    {
                        ataAnno.Annotations.ActiveAnnotation.Remove();
                        _annotationChanged = true;
                    }

                    _DoubleDelete = false;
                }
            }
        }

        public ICommand BurnAnnotationsCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => ImageDisplayed(),
                    ExecuteDelegate = x =>
                    {
                        // The confirmation appears only while _AnnotationPrompt is true; it is
                        // cleared below whatever the answer, so later burns run without asking.
                        bool prompt = _AnnotationPrompt;
                        bool burn = true;

                        if (prompt)
                        {
                            burn = Dialogs.MsgBoxYesNo("All annotations will be made permanent. Text or images behind opaque objects will be erased. Annotated text pages will be converted to images. Continue?", "Burn Annotations");
                        }

                        _AnnotationPrompt = false;

                        if (burn)
                        {
                            BurnAnnotations();
                        }
                    }
                };
            }
        }

        /// <summary>
        /// With NewOnly, nothing happens unless annotations changed, and the work goes through
        /// SavePrompt. Otherwise the display is saved, then every selected folder file is burned
        /// through ProcessSpawn and the change flag is reset.
        /// </summary>
        public void BurnAnnotations(bool NewOnly = false)
        {
            if (NewOnly)
            {
                // AutoBurnAnnotations is forced true only for the SavePrompt call and restored
                // right after, so the user's setting is unchanged.
                if (_annotationChanged)
                {
                    bool savedAutoBurn = AutoBurnAnnotations; //show message even if auto burn
                    AutoBurnAnnotations = true;
                    SavePrompt();
                    AutoBurnAnnotations = savedAutoBurn;
                }
            }
            else
            {
                // Saving first means the burn works on the files as stored, including the current
                // edits.
                Save(true, false, true);

                // Burned PDF pages are rendered at SaveResolution on both axes.
                annoEdit.SetPDFResolution(SaveResolution, SaveResolution);
                string[] selFiles = ThumbnailEdit.GetSelectedFiles(ataThumbFolder);

                ProcessSpawn(() =>

                annoEdit.ProcessMultipleFiles(annoEdit.BurnAnnotations, selFiles)
                , "Burn Annotations", true, false, null);
                
                // The flag is reset as soon as ProcessSpawn returns.
                _annotationChanged = false;
            }
        }

        /// <summary>
        /// Same burn as the full path of BurnAnnotations, but on the caller's thread, with no save,
        /// no spawn and no reset of _annotationChanged.
        /// </summary>
        public void BurnAnnotationsAsync()
        {
            annoEdit.SetPDFResolution(SaveResolution, SaveResolution);
            string[] selFiles = ThumbnailEdit.GetSelectedFiles(ataThumbFolder);
            annoEdit.ProcessMultipleFiles(annoEdit.BurnAnnotations, selFiles);
        }

        /// <summary>
        /// Sets the visibility of every text annotation, in every layer, whose text contains
        /// "UNKNOWN ANNOTATION" in any letter case; no other annotation is touched.
        /// </summary>
        public void UnknownAnnotationDisplay(bool Show) //scanned in annotations appear as text for unknown anno - hide them all
        {
            foreach (WpfLayerAnnotation layer in ataAnno.Annotations.Layers)
            {
                foreach (WpfAnnotationUI anno in layer.Items)
                {
                    if (anno is WpfTextAnnotation && (anno as WpfTextAnnotation).Text.ToUpper().Contains("UNKNOWN ANNOTATION"))
                    {
                        anno.IsVisible = Show;
                    }
                }
            }
        }

        /// <summary>
        /// Highlight gets a yellow brush at alpha 120 of 255 and no pen; any other markup type gets
        /// a black 1-unit pen and no brush. Quadpoints are null, so the marked region is not set
        /// here.
        /// </summary>
        void AddPdfMarkup(PdfMarkupType markupType) //highlight text and strikeout
        {
            _lastAnno = AnnoType.PdfMarkup;
            _annotationChanged = true;
            _PdfMarkup = markupType; //for Burn compatibility persistance
            if (markupType == PdfMarkupType.Highlight)
            {
                ataAnno.Annotations.CreateAnnotation(new WpfPdfMarkupAnnotation(
                        null, //quadpoints 
                        markupType,
                        new AnnotationBrush(System.Drawing.Color.FromArgb(120, System.Drawing.Color.Yellow)),
                        null, //pen 
                        "", //text
                        Environment.UserName,  //user 
                        DateTime.Now)); //date
            }
            else
            {
                ataAnno.Annotations.CreateAnnotation(new WpfPdfMarkupAnnotation(
                        null, //quadpoints 
                        markupType,
                        null, //brush
                        new AnnotationPen(System.Drawing.Color.Black, 1), //pen 
                        "", //text
                        Environment.UserName,  //user 
                        DateTime.Now)); //date

            }
        }

        /// <summary>
        /// This command always creates a Highlight, never another markup type.
        /// </summary>
        public ICommand PDFMarkupCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddPdfMarkup(PdfMarkupType.Highlight),
                };
            }
        }

        /// <summary>
        /// Start and end are both the origin; the pen uses _LineColor with the default width.
        /// </summary>
        void AddPdfLine()
        {
            _lastAnno = AnnoType.PdfLine;
            _annotationChanged = true;
            ataAnno.Annotations.CreateAnnotation(new WpfPdfLineAnnotation(
                    new System.Windows.Point(), //start
                    new System.Windows.Point(), //end
                    true,
                    null, //brush 
                    new AnnotationPen(Dialogs.DrawingColor(_LineColor)), //pen 
                    "", //text
                    Environment.UserName,  //user 
                    DateTime.Now)); //date
        }

        public ICommand PDFLineCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddPdfLine(),
                };
            }
        }

        /// <summary>
        /// The callout text is "Callout" in Verdana at _FontSize. Text and leader use _LineColor,
        /// the box fill uses _FillColor, and the leader ends in a 12x12 open arrow.
        /// </summary>
        void AddCallout()
        {
            _lastAnno = AnnoType.Callout;
            _annotationChanged = true;

            WpfCalloutAnnotation callout = new WpfCalloutAnnotation("Callout", new AnnotationFont("Verdana", _FontSize),
               new AnnotationBrush(Dialogs.DrawingColor(_LineColor)), new AnnotationPen(Dialogs.DrawingColor(_LineColor), 1.0f), //text colors
               20, new AnnotationBrush(Dialogs.DrawingColor(_FillColor)),
                new AnnotationPen(Dialogs.DrawingColor(_LineColor), 1.0f)); //leader type

            // Whether the text can be edited while mirrored or rotated follows the two view-model
            // flags.
            callout.CanEditMirrored = _mirroredTextEditing;
            callout.CanEditRotated = _rotatedTextEditing;
            callout.Leader.EndCap = new AnnotationLineCap(AnnotationLineCapStyle.OpenArrow, new SizeF(12f, 12f));

            ataAnno.Annotations.CreateAnnotation(callout);
        }

        public ICommand CalloutCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddCallout(),
                };
            }
        }

        void AddEllipse()
        {
            _lastAnno = AnnoType.Ellipse;
            _annotationChanged = true;

            // A zero-size rect with fill from _FillColor and a 1-unit outline from _LineColor.
            WpfEllipseAnnotation ellipse = new WpfEllipseAnnotation(new Rect(0, 0, 0, 0),
               new AnnotationBrush(Dialogs.DrawingColor(_FillColor)), new AnnotationPen(Dialogs.DrawingColor(_LineColor), 1.0f));

            ataAnno.Annotations.CreateAnnotation(ellipse);
        }

        public ICommand EllipseCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddEllipse(),
                };
            }
        }

        /// <summary>
        /// _lastAnno is set even if the user cancels the file dialog; _annotationChanged is set and
        /// an annotation created only when a path comes back.
        /// </summary>
        void AddEmbeddedImage()
        {
            _lastAnno = AnnoType.EmbeddedImage;
            string result = Dialogs.OpenDialog(_DisplayFolder, "Images|*.jpg;*.png;*.tif", ".jpg"); //select a logo image           

            if (!string.IsNullOrEmpty(result))
            {
                _annotationChanged = true;

                // The embedded variant wraps the chosen file in an AnnotationImage, whereas
                // AddReferencedImage passes the path string itself.
                WpfEmbeddedImageAnnotation image = new WpfEmbeddedImageAnnotation(new AnnotationImage(result),
                      new System.Windows.Point(0, 0), null, new System.Windows.Point(0, 0));

                ataAnno.Annotations.CreateAnnotation(image);
            }
        }

        public ICommand EmbeddedImageCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddEmbeddedImage(),
                };
            }
        }

        void AddFreehand()
        {
            _lastAnno = AnnoType.Freehand;
            _annotationChanged = true;

            WpfFreehandAnnotation Freehand = new WpfFreehandAnnotation(new AnnotationPen(Dialogs.DrawingColor(_LineColor), 1.0f), WpfFreehandLineType.Line, false);
            // Grips are turned off for this freehand annotation.
            Freehand.GripMode = AnnotationGripMode.None; //hide black grips when drawing undispposed free hand drawing

            ataAnno.Annotations.CreateAnnotation(Freehand);
        }

        public ICommand FreehandCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddFreehand(),
                };
            }
        }

        void AddLine()
        {
            _lastAnno = AnnoType.Line;
            _annotationChanged = true;

            // A 2-unit line starting and ending at the origin, with 10x10 diamond caps at both
            // ends.
            WpfLineAnnotation line = new WpfLineAnnotation(new System.Windows.Point(0, 0), new System.Windows.Point(0, 0),
                new AnnotationPen(Dialogs.DrawingColor(_LineColor), 2.0f)); //color 

            line.Outline.StartCap = new AnnotationLineCap(AnnotationLineCapStyle.Diamond, new SizeF(10f, 10f)); //Opposite OpenArrowAnchor
            line.Outline.EndCap = new AnnotationLineCap(AnnotationLineCapStyle.Diamond, new SizeF(10f, 10f));

            ataAnno.Annotations.CreateAnnotation(line);
        }

        public ICommand LineCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddLine(),
                };
            }
        }

        void AddLines()
        {
            _lastAnno = AnnoType.Lines;
            _annotationChanged = true;

            // A polyline with no points yet: diamond-anchor start cap, open-arrow end cap, both
            // 10x10.
            WpfLinesAnnotation lines = new WpfLinesAnnotation(null, new AnnotationPen(Dialogs.DrawingColor(_LineColor), 2.0f));
            lines.Outline.StartCap = new AnnotationLineCap(AnnotationLineCapStyle.DiamondAnchor, new SizeF(10f, 10f)); //OpenArrowAnchor 
            lines.Outline.EndCap = new AnnotationLineCap(AnnotationLineCapStyle.OpenArrow, new SizeF(10f, 10f));

            ataAnno.Annotations.CreateAnnotation(lines);
        }

        public ICommand LinesCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddLines(),
                };
            }
        }

        void AddPolygon()
        {
            _lastAnno = AnnoType.Polygon;
            _annotationChanged = true;

            // The polygon starts with no points, fill from _FillColor and a 1-unit outline from
            // _LineColor.
            WpfPolygonAnnotation polygon = new WpfPolygonAnnotation(null, new AnnotationBrush(Dialogs.DrawingColor(_FillColor)),
                new AnnotationPen(Dialogs.DrawingColor(_LineColor), 1.0f), null, new System.Windows.Point(0, 0));

            ataAnno.Annotations.CreateAnnotation(polygon);
        }

        public ICommand PolygonCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddPolygon(),
                };
            }
        }

        /// <summary>
        /// Each entry is "x|y|w|h" or "x|y|w|h|field". Five values select the template-field
        /// overload; any other count uses the first four. For example, "10|20|100|50|2" adds field
        /// 2 with tooltip "3". Fewer than four values, or non-numeric text, throws.
        /// </summary>
        public void AddRectangles(string[] coordinates)
        {
            foreach (string section in coordinates)
            {
                string[] values = section.Split('|');
                if (values.Length == 5)
                {
                    AddRectangle(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]), Convert.ToInt32(values[3]), Convert.ToInt32(values[4]));
                }
                else
                {
                    AddRectangle(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]), Convert.ToInt32(values[3]));
                }
            }
        }

        /// <summary>
        /// A template field: transparent fill, 3-unit green outline, named by its field number.
        /// Because _annotationChanged is set to false, adding fields never counts as a user edit.
        /// </summary>
        void AddRectangle(int x, int y, int w, int h, int fieldNum) //template fields
        {
            _lastAnno = AnnoType.Rectangle;
            _annotationChanged = false;
            // A layer is created and made current before the empty-size check, so even a zero-size
            // call leaves a usable current layer.
            if (ataAnno.Annotations.Layers.Count == 0) //create layer if missing
            {
                ataAnno.Annotations.Layers.Add(new WpfLayerAnnotation());
            }
            if (ataAnno.Annotations.CurrentLayer == null) //create layer if missing
            {
                ataAnno.Annotations.CurrentLayer = ataAnno.Annotations.Layers[0];
            }

            // The skip happens only when w + h is exactly 0, so a zone of width 0 and height 5 is
            // still added.
            if (w + h == 0) //nothing to add
                return;

            // Coordinates arrive at save resolution and are scaled to the displayed render
            // resolution.
            ScalePDFRect(ref x, ref y, ref w, ref h);

            WpfRectangleAnnotation rectangle = new WpfRectangleAnnotation(new Rect(x, y, w, h),
               new AnnotationBrush(System.Drawing.Color.Transparent), new AnnotationPen(System.Drawing.Color.Green, 3.0f));

            rectangle.Name = fieldNum.ToString();
            rectangle.ToolTip = (fieldNum + 1).ToString(); //OCR field number starts at 0, display field starts at 1
            // Adding straight to the layer, instead of through CreateAnnotation, places the
            // rectangle at once with the given geometry.
            ataAnno.Annotations.CurrentLayer.Items.Add(rectangle); //Disposition fields OCR field can not be annotated, Field is assigned to an OCR field
        }

        /// <summary>
        /// Barcode and dimension zones use the FillColor and LineColor properties, converted from
        /// WPF colors, and do mark the document changed.
        /// </summary>
        public void AddRectangle(int x, int y, int w, int h) //for barcode and dimension zones
        {
            _lastAnno = AnnoType.Rectangle;
            _annotationChanged = true;
            if (ataAnno.Annotations.Layers.Count == 0) //create layer if missing
            {
                ataAnno.Annotations.Layers.Add(new WpfLayerAnnotation());
            }
            if (ataAnno.Annotations.CurrentLayer == null) //create layer if missing
            {
                ataAnno.Annotations.CurrentLayer = ataAnno.Annotations.Layers[0];
            }

            if (w + h == 0) //nothing to add
                return;

            //if hilighting on pdf (non black and white) - scakle
            ScalePDFRect(ref x, ref y, ref w, ref h);

            WpfRectangleAnnotation rectangle = new WpfRectangleAnnotation(new Rect(x, y, w, h),
               new AnnotationBrush(ToDrawingColor(FillColor)), new AnnotationPen(ToDrawingColor(LineColor), 3.0f)); //fill=header, line=footer

            ataAnno.Annotations.CurrentLayer.Items.Add(rectangle);
        }

        /// <summary>
        /// Copies alpha, red, green and blue channel for channel from the WPF color into a GDI+
        /// color.
        /// </summary>
        public static System.Drawing.Color ToDrawingColor(System.Windows.Media.Color mediaColor)
        {
            return System.Drawing.Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);
        }

        /// <summary>
        /// Converts from render to save resolution, with factor Save / Render. Example: render 100,
        /// save 300 gives factor 3, so X 50 becomes 150. Rects on non-PDFs, or at equal
        /// resolutions, are unchanged.
        /// </summary>
        void ScalePDFRect(ref System.Drawing.Rectangle rect)
        {
            double factor = 1;
            if (FileTypes.IsPDF(DisplayFile) && RenderResolution != SaveResolution)
            {
                factor = (double)SaveResolution / RenderResolution;
                rect.X = (int)(rect.X * factor);
                rect.Y = (int)(rect.Y * factor);
                rect.Width = (int)(rect.Width * factor);
                rect.Height = (int)(rect.Height * factor);
            }
        }

        /// <summary>
        /// The inverse of the other overload, with factor Render / Save. Example: save 300, render
        /// 100 turns x 150 into 50. The int casts truncate toward zero.
        /// </summary>
        void ScalePDFRect( ref int x, ref int y, ref int w, ref int h)
        {
            double factor = 1;
            if (FileTypes.IsPDF(DisplayFile) && RenderResolution != SaveResolution)
            {
                factor = (double)RenderResolution / SaveResolution;
                x = (int)(x * factor);
                y = (int)(y * factor);
                w = (int)(w * factor);
                h = (int)(h * factor);
            }
        }

        void AddRectangle()
        {       
            _lastAnno = AnnoType.Rectangle;
            _annotationChanged = true;

            // An interactive rectangle gets a 1-unit outline and the current colors, unlike the
            // 3-unit zone rectangles.
            WpfRectangleAnnotation rectangle = new WpfRectangleAnnotation(new Rect(0, 0, 0, 0),
               new AnnotationBrush(Dialogs.DrawingColor(_FillColor)), new AnnotationPen(Dialogs.DrawingColor(_LineColor), 1.0f));

            ataAnno.Annotations.CreateAnnotation(rectangle);
        }

        public ICommand RectangleCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddRectangle(),
                };
            }
        }

        void AddReferencedImage()
        {
            _lastAnno = AnnoType.ReferencedImage;
            string result = Dialogs.OpenDialog(_DisplayFolder, "Images|*.jpg;*.png;*.tif", ".jpg"); //select a logo image

            if (!string.IsNullOrEmpty(result))
            {
                _annotationChanged = true;

                // Only the path is given to the referenced image annotation; the image itself is
                // not loaded here.
                WpfReferencedImageAnnotation image = new WpfReferencedImageAnnotation(result,
                      new System.Windows.Point(0, 0), null, new System.Windows.Point(0, 0));

                ataAnno.Annotations.CreateAnnotation(image);
            }
        }

        public ICommand ReferencedImageCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddReferencedImage(),
                };
            }
        }

        void AddRubberStamp()
        {        
            _lastAnno = AnnoType.RubberStamp;
            _annotationChanged = true;
            // Whatever the input box returns becomes the stamp text and the default for the next
            // stamp.
            _RubberStampText = Dialogs.GetInputBox("Text to stamp", _RubberStampText);

            // The stamp font is twice _FontSize; text and the 10-unit border use _LineColor, with
            // no fill brush.
            ataAnno.Annotations.CreateAnnotation(new WpfRubberStampAnnotation(_RubberStampText,
             new AnnotationFont("Verdana", _FontSize * 2), new AnnotationBrush(Dialogs.DrawingColor(_LineColor)), null,
              new AnnotationPen(Dialogs.DrawingColor(_LineColor), 10), 30.0, 4.0));
        }

        public ICommand RubberStampCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddRubberStamp(),
                };
            }
        }

        void AddText()
        {
            _lastAnno = AnnoType.Text;
            _annotationChanged = true;

            // Empty text in Verdana at _FontSize; text and outline use _LineColor, and the
            // background uses _FillColor.
            WpfTextAnnotation text = new WpfTextAnnotation("", new AnnotationFont("Verdana", _FontSize * 1),
              new AnnotationBrush(Dialogs.DrawingColor(_LineColor)), new AnnotationBrush(Dialogs.DrawingColor(_FillColor)), new AnnotationPen(Dialogs.DrawingColor(_LineColor), 1.0f));

            text.Shadow = new AnnotationBrush(System.Drawing.Color.FromArgb(120, System.Drawing.Color.Silver));
            text.ShadowOffset = new System.Windows.Point(6, 6);

            // Whether the text can be edited while mirrored or rotated follows the two view-model
            // flags.
            text.CanEditMirrored = _mirroredTextEditing;
            text.CanEditRotated = _rotatedTextEditing;

            text.Shadow = null;

            ataAnno.Annotations.CreateAnnotation(text);
        }

        public ICommand TextCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationEnabled(),
                    ExecuteDelegate = x => AddText(),
                };
            }
        }

        [STAThread]
        void TestEml(string file)
        {
            EmlDecoder edec = new EmlDecoder();
            using (System.IO.FileStream fsTest = System.IO.File.OpenRead(file))
            {
                fsTest.Seek(0, System.IO.SeekOrigin.Begin);
                edec.GetImageInfo(fsTest);
                fsTest.Seek(0, System.IO.SeekOrigin.Begin);

                edec.Read(fsTest, 0, null).Dispose();
            }
        }

        /// <summary>
        /// Clears the selection in the active thumbnail list, pages or folder depending on
        /// _OpOnPages. It then passes annoEdit.PageIsBlank and PagesThatAreBlank to
        /// SelectThumbnailsBackground.
        /// </summary>
        void SelectAllBlank(object x)
        {
            if (_OpOnPages)
            {
                ataThumbPage.SelectedItems.Clear();
            }
            else
            {
                ataThumbFolder.SelectedItems.Clear();
            }

            SelectThumbnailsBackground(annoEdit.PageIsBlank, true, true, annoEdit.PagesThatAreBlank);
        }

        /// <summary>
        /// Same flow as SelectAllBlank, but the test is annoEdit.PageHasAnnotation with
        /// PagesWithAnnotations.
        /// </summary>
        void SelectAllAnnotated(object x)
        {
            if (_OpOnPages)
            {
                ataThumbPage.SelectedItems.Clear();
            }
            else
            {
                ataThumbFolder.SelectedItems.Clear();
            }

            SelectThumbnailsBackground(annoEdit.PageHasAnnotation, true, true, annoEdit.PagesWithAnnotations);
        }
    }
}
