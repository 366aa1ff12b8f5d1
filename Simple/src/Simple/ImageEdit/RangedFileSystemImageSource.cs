using System.Linq;
using Atalasoft.Imaging;

namespace Simple.ImageEdit
{
  // RangedFileSystemImageSource
  //
  // this class will borrow functionality from the FileSystemImageSource
  // and add capability to add a start and stop image to the image source
  // 

  public class RangedFileSystemImageSource : FileSystemImageSource
  {
    #region ctor

    //constructor
    public RangedFileSystemImageSource(string[] FileNames, bool doAllFrames, int Start, int Finish) : base(FileNames, doAllFrames)
    {
      // ImmediateUnload is set so each frame is released after it is used.
      count = 0; 
      start = Start;
      finish = Finish;
      ImmediateUnload = true;
    }
    #endregion
    
    #region members
    private int start;
    private int finish;
    private int count; 
    #endregion

    #region props
    // Start page to generate images from
    public int Start
    {
      get { return start; }
      set
      {
        start = value;
        // Changing the range restarts the source, so the count always matches the new start.
        Reset();
      }
    }

    // Finish page (index 0 based) to generate images from
    public int Finish
    {
      get { return finish; }
      set
      {
        finish = value;
        Reset();
      }
    }
    #endregion

    #region overrides 

    // Reset the source to the beginning.
    protected override void LowLevelReset()
    {
      count = 0;
      Flush();
      base.LowLevelReset();
    }


    protected override ImageSourceNode LowLevelAcquire(int index)
    {
      count++;
      // Indexes are shifted by start, so acquisition 0 reads file frame start.
      return base.LowLevelAcquire(index + start);
    }

    protected override bool LowLevelHasMoreImages()
    {
      // Finish is inclusive; with start 2 and finish 4, images stop once three have been acquired.
      if (count > (finish - start))
      {
        return false;
      }
      return base.LowLevelHasMoreImages();
    }

    #endregion


  }
}
