/*
 * Runs a managed MQTT client on a wildcard topic and turns each qualifying message into a SQLite
 * row and bitmap files. OnAppMessage parses the JSON, stores the readings as tenths, then calls
 * SaveImg, which upscales the grid through BlInterp, CubicInterp and GetCubicWeight and
 * false-colors it with GetColor. For models containing "811" it then decodes an embedded picture
 * with RealImg and blends the two with MergeImg. SaveImg and RealImg hand their bitmaps to
 * MergeImg through the static irBmp and cropBmp fields, so within one message that call order
 * matters.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Linq;

using Serilog;
using System.Data.SQLite;
using MQTTnet;
using MQTTnet.Client.Options;
using MQTTnet.Extensions.ManagedClient;
using Newtonsoft.Json;

namespace MQTT_Client
{
    class Program
    {
        /// <summary>
        /// Latest heat-map bitmap from SaveImg; MergeImg disposes it after blending, and SaveImg
        /// disposes any earlier one before replacing it.
        /// </summary>
        static Bitmap irBmp;
        /// <summary>
        /// Cropped, rotated picture set by RealImg and blended and disposed by MergeImg for the
        /// same message.
        /// </summary>
        static Bitmap cropBmp;

        static void Main(string[] args)
        {
            // 取得clientId，並訂閱相關topic以收發訊息
            string clientId = "CsharpClientIdSubscribe";
            // A first command-line argument, when given, replaces the default broker host.
            string brokerIp = args.Length > 0 ? args[0] : "192.168.255.103";
            int port = 1883;
            string topic = "IR/Temp/#"; // 訂閱主題

            // 註冊log，輸出至console
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            // Setup and start a managed MQTT client.
            var options = new MqttClientOptionsBuilder()
                .WithClientId(clientId)
                .WithTcpServer(brokerIp, port);

            // After a lost connection the managed client waits 60 seconds between reconnect
            // attempts.
            var managedOptions = new ManagedMqttClientOptionsBuilder()
                .WithAutoReconnectDelay(TimeSpan.FromSeconds(60))
                .WithClientOptions(options.Build())
                .Build();

            // Handlers are attached before StartAsync so the first connection and any early
            // message already reach them.
            var client = new MqttFactory().CreateManagedMqttClient();
            client.ConnectedHandler = new MQTTnet.Client.Connecting.MqttClientConnectedHandlerDelegate(OnConnected);
            client.ConnectingFailedHandler = new ConnectingFailedHandlerDelegate(OnConnectingFailed);
            client.DisconnectedHandler = new MQTTnet.Client.Disconnecting.MqttClientDisconnectedHandlerDelegate(OnDisconnected);
            client.ApplicationMessageReceivedHandler = new MQTTnet.Client.Receiving.MqttApplicationMessageReceivedHandlerDelegate(OnAppMessage);
            client.StartAsync(managedOptions).GetAwaiter().GetResult();

            // The endless loop keeps Main from returning, which would end the process, and repeats
            // the subscribe request once per second.
            while (true)
            {
                // Subscribe to a topic
                client.SubscribeAsync(topic);
                Task.Delay(1000).GetAwaiter().GetResult(); // wait before subscribing again
            }
        }

        /// <summary>
        /// Handles each received message: only models whose text contains "iSN-" are stored and
        /// drawn, others are just printed. A macno that would put files outside the ThermalImg
        /// folder stops processing before any database write.
        /// </summary>
        public static void OnAppMessage(MQTTnet.MqttApplicationMessageReceivedEventArgs obj)
        {
            // Empty or missing payloads are dropped before any parsing.
            if (obj.ApplicationMessage.Payload == null || obj.ApplicationMessage.Payload.Length == 0) return;

            string dbname = "irdata_lannotra.db";
            string connstr = "Data Source=" + dbname + ";";

            string sJson = System.Text.Encoding.UTF8.GetString(obj.ApplicationMessage.Payload);

            // 讀取Json資料
            JsonTempData oJd = JsonConvert.DeserializeObject<JsonTempData>(sJson);
            string sMacNo = oJd.macno;
            string sModel = oJd.model;
            string sIrData = oJd.irdata;
            string sShift = oJd.shift;
            string sImage = oJd.image;

            Console.WriteLine("macno: " + sMacNo);
            Console.WriteLine("model: " + sModel);
            
            // A payload without model leaves sModel null, and Contains then throws.
            if (sModel.Contains("iSN-")) {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string filename = DateTime.Now.ToString("yyyyMMddHHmmss") + ".bmp";
                string filename_crop = DateTime.Now.ToString("yyyyMMddHHmmss") + "_crop.bmp";
                string filename_merge = DateTime.Now.ToString("yyyyMMddHHmmss") + "_merge.bmp";
                // Defaults give a 32 by 24 grid drawn ten times larger, 320 by 240 pixels; "811"
                // models switch to an 8 by 8 grid at thirty times, 240 by 240 pixels.
                int col = 32, row = 24, zoom = 10;

                // 依型號設定資料欄數、列數與放大倍率
                if (sModel.Contains("811")) {
                    col = 8;
                    row = 8;
                    zoom = 30;
                }
                else if (sModel.Contains("812")) {
                    col = 32;
                    row = 24;
                    zoom = 10;
                }

                // create string and short array storing data received
                string[] irdata = sIrData.Split(',');
                string irdata_str = "";
                short[] irdata_int = new short[col * row];
                // irdata_str gets each reading divided by ten with one decimal, so raw "253" is
                // stored as "25.3", while irdata_int keeps raw values for drawing. The payload may
                // carry at most col*row values or indexing irdata_int throws; fewer leave trailing
                // zeros. Convert.ToInt16 throws on non-numeric or out-of-range text.
                for (int i = 0; i < irdata.Length-1 ; i++)
                {
                    irdata_str += string.Format("{0:F1},", Convert.ToInt16(irdata[i]) / 10.0);
                    irdata_int[i] = Convert.ToInt16(irdata[i]);
                }
                // The last value is handled after the loop so the stored string has no trailing
                // comma.
                irdata_str += string.Format("{0:F1}", Convert.ToInt16(irdata[irdata.Length-1]) / 10.0);
                irdata_int[irdata.Length - 1] = Convert.ToInt16(irdata[irdata.Length - 1]);

                // prepare bitmap folder
                string filepath = string.Format("{0}{2}ThermalImg{2}{1}{2}", AppDomain.CurrentDomain.BaseDirectory, sMacNo, Path.DirectorySeparatorChar);
                // Resolving both paths fully lets the prefix test reject a macno containing ".."
                // or separators that would land outside ThermalImg.
                string imgRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThermalImg")) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(filepath).StartsWith(imgRoot, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Logger.Warning("Invalid macno: " + sMacNo);
                    return;
                }
                // Directory.CreateDirectory also builds missing parents, including ThermalImg
                // itself.
                if (!Directory.Exists(filepath)) Directory.CreateDirectory(filepath);

                // create database and insert value
                CreateDatabase(connstr, dbname);
                // The stored imgpath is the per-macno folder, not a file name; the row is written
                // before any image, so a drawing failure still leaves it.
                InsertData(connstr, timestamp, sMacNo, sModel, irdata_str, filepath);

                // output IR temperature realtime image
                string savename = filepath + filename;
                // SaveImg has to run before MergeImg because it sets irBmp.
                SaveImg(irdata_int, sModel, col, row, zoom, savename);

                if (sModel.Contains("811"))
                {
                    // output crop and merge image
                    string[] shift = sShift.Split(',');
                    // sShift is expected as two comma-separated integers, horizontal then
                    // vertical, and sImage as Base64 picture data; Convert.FromBase64String throws
                    // on malformed text.
                    savename = filepath + filename_crop;
                    
                    var ir_img = Convert.FromBase64String(sImage);
                    RealImg(ir_img, shift, savename);

                    savename = filepath + filename_merge;
                    // The static fields are passed in, and MergeImg disposes both bitmaps after
                    // saving the blend.
                    MergeImg(irBmp, cropBmp, savename);
                }
            }
        }

        public static void OnConnected(MQTTnet.Client.Connecting.MqttClientConnectedEventArgs obj)
        {            
            Log.Logger.Information("Successfully connected.");
        }

        public static void OnConnectingFailed(MQTTnet.Extensions.ManagedClient.ManagedProcessFailedEventArgs obj)
        {
            Log.Logger.Warning("Couldn't connect to broker.");
        }

        public static void OnDisconnected(MQTTnet.Client.Disconnecting.MqttClientDisconnectedEventArgs obj)
        {
            Log.Logger.Information("Successfully disconnected.");
        }

        /// <summary>
        /// Creates the unidata table only when the file named by _dbname is missing; both that
        /// check and the Data Source are relative to the working directory, and opening the
        /// connection creates the file.
        /// </summary>
        public static void CreateDatabase(string _connstr, string _dbname)
        {
            if (File.Exists(_dbname))
            {                
                return; // database already exists.
            }

            using (var cons = new SQLiteConnection(_connstr))
            {
                cons.Open();
                SQLiteCommand cmd = cons.CreateCommand();
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS unidata (
                    timestamp VARCHAR(30),
                    macno VARCHAR(30),
                    model VARCHAR(30),
                    irdata VARCHAR(8000),
                    imgpath VARCHAR(500)
                );";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Opens a fresh connection per call and appends one row, passing every value through a
        /// named parameter rather than into the SQL text.
        /// </summary>
        public static void InsertData(string _connstr, string timestamp, string macno, string model, string irdata, string imgpath)
        {
            using (var cons = new SQLiteConnection(_connstr))
            {
                cons.Open();
                SQLiteCommand cmd = cons.CreateCommand();
                cmd.CommandText = "INSERT INTO unidata (timestamp, macno, model, irdata, imgpath) VALUES ($timestamp, $macno, $model, $irdata, $imgpath);";
                cmd.Parameters.AddWithValue("$timestamp", timestamp);
                cmd.Parameters.AddWithValue("$macno", macno);
                cmd.Parameters.AddWithValue("$model", model);
                cmd.Parameters.AddWithValue("$irdata", irdata);
                cmd.Parameters.AddWithValue("$imgpath", imgpath);
                // The scalar result is ignored; the call only runs the insert.
                cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Blends the heat map and the cropped picture into one image sized like cropBmp, saves it
        /// as BMP, then disposes both inputs, so callers must not use them afterwards.
        /// </summary>
        public static void MergeImg(Bitmap irBmp, Bitmap cropBmp, string filename)
        {
            // These become alpha-channel multipliers: the heat map is drawn first at 80% opacity,
            // then the picture at 40% over it.
            float alpha = 0.8f;
            float beta = 0.4f;

            // the size of this image determines the size of the final merge image
            Bitmap merge_img = new Bitmap(cropBmp.Width, cropBmp.Height);
            // The target starts fully transparent, so the first draw blends only with an empty
            // background.
            Graphics merge_gf = Graphics.FromImage(merge_img);

            // set alpha and beta as property for src_img and des_img.
            ColorMatrix src_cm = new ColorMatrix();
            src_cm.Matrix33 = alpha;
            ColorMatrix des_cm = new ColorMatrix();
            des_cm.Matrix33 = beta;

            // ImageAttributes is used to determine how to render the image.
            ImageAttributes src_ia = new ImageAttributes();
            src_ia.SetColorMatrix(src_cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
            ImageAttributes des_ia = new ImageAttributes();
            des_ia.SetColorMatrix(des_cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

            // draw image by desired alpha and beta values
            merge_gf.DrawImage(irBmp, new Rectangle(0, 0, merge_img.Width, merge_img.Height), 0, 0,
                irBmp.Width, irBmp.Height, GraphicsUnit.Pixel, src_ia);
            // Both draws stretch their source to the whole target rectangle, so the heat map is
            // scaled to the picture's size.
            merge_gf.DrawImage(cropBmp, new Rectangle(0, 0, merge_img.Width, merge_img.Height), 0, 0,
                cropBmp.Width, cropBmp.Height, GraphicsUnit.Pixel, des_ia);
            // save merged image
            merge_img.Save(filename, System.Drawing.Imaging.ImageFormat.Bmp);

            // dispose
            merge_gf.Dispose();
            src_ia.Dispose();
            des_ia.Dispose();
            irBmp.Dispose();
            cropBmp.Dispose();
            merge_img.Dispose();
        }

        /// <summary>
        /// Decodes the picture, cuts a window that starts as 240 by 240 at column 80, row 0 and is
        /// shrunk and moved by the shifts, rotates it a quarter turn and saves it; the result stays
        /// in cropBmp for MergeImg.
        /// </summary>
        public static void RealImg(byte[] _image_decode, string[] _shift_str, string filename)
        {
            // get source image and shift values
            using MemoryStream stream = new MemoryStream(_image_decode);
            using Bitmap src_img = new Bitmap(stream);
            // int.Parse throws on a non-integer shift, and fewer than two entries throw on
            // indexing.
            int hShift = int.Parse(_shift_str[0]);
            int vShift = int.Parse(_shift_str[1]);
            
            // new width, height and starting row, col position
            int width = 240;
            int height = 240;
            int col = 80;
            // Worked examples: hShift -100 is below -80, giving width 220 from column 0; hShift 20
            // gives width 220 from column 100; hShift -30 keeps width 240 from column 50. vShift
            // 10 gives height 230 from row 10; vShift -10 gives height 230 from row 0.
            int row = 0;

            // modify width (and shifting)
            if (hShift < (-1) * col)
            {
                // img.width and starting col position decrease
                width = width + hShift + col;
                col = 0;
            }
            else if (hShift > 0)
            {
                // img.width decrease, but starting col position increases
                width = width - hShift;
                col = col + hShift;
            }
            else 
            {
                // img.width unchanged, but starting col position increses
                col = col + hShift;
            }
            // modify height (and shifting)
            if (vShift > 0)
            {
                // img.height decreases, but starting row position increases
                height = height - Math.Abs(vShift);
                row = row + vShift;
            }
            else
            {
                // img.height decreases, but starting row position remain the same
                height = height - Math.Abs(vShift);
            }
            
            // prepare empty image
            Bitmap new_img = new Bitmap(width, height);
            using Graphics gf = Graphics.FromImage(new_img);

            // draw image with hShift and vShift, interpolation mode specified.
            gf.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Source and destination rectangles have the same size, so pixels are copied without
            // scaling.
            gf.DrawImage(src_img, new Rectangle(0, 0, width, height), 
                new Rectangle(col, row, width, height), GraphicsUnit.Pixel);

            // Rotate and save image without additional interpolation in the new image
            new_img.RotateFlip(RotateFlipType.Rotate90FlipNone);
            // Rotation comes before saving, so the file and cropBmp both hold the rotated image
            // with width and height swapped.
            new_img.Save(filename, System.Drawing.Imaging.ImageFormat.Bmp);
            // new_img is left undisposed because cropBmp keeps it until MergeImg.
            cropBmp = new_img;
        }

        /// <summary>
        /// Upscales the raw grid to _col*_zoom by _row*_zoom through BlInterp, colors each pixel by
        /// its place between this frame's minimum and maximum, orders rows by model, rotates a
        /// quarter turn and saves; the result replaces irBmp.
        /// </summary>
        public static void SaveImg(short[] _rawdata, string _model, int _col, int _row, int _zoom, string filename)
        {
            // IR-Sensor value array, data from sensor
            int width = _col * _zoom;
            int height = _row * _zoom;
            short[] irdata_int = new short[width * height];
            BlInterp(_rawdata, _col, _row, ref irdata_int, width, height);
            
            // Maximum and minimum value in irdata_int
            short max_val = irdata_int.Max();
            // Colors are scaled to each frame's own range, so the same reading can get different
            // colors in different frames.
            short min_val = irdata_int.Min();

            // Average value
            int sum = 0;
            for (int i = 0; i < irdata_int.Length; i++) sum += irdata_int[i];
            short avg_val = (short)Math.Round((double)(sum / irdata_int.Length));

            // Inverse the array to reflex the correct direction of the image
            byte[] irdata_byte = new byte[width * height * 4];

            // Color channel values
            byte R = 0;
            byte G = 0;
            byte B = 0;
            byte A = 255;

            // Color value transformation
            int irdata_byte_rc = 0;
            // "811" frames are written bottom row first, flipping them vertically; "812" frames
            // have each row written right to left, mirroring them. Any other model leaves the
            // buffer zeroed, giving an all-black image.
            if (_model.Contains("811"))
            {
                for (int r = height - 1; r >= 0; r--)
                {
                    for (int c = 0; c < width; c++)
                    {
                        GetColor(irdata_int[r * width + c], max_val, min_val, ref R, ref G, ref B);
                        // GDI+ 32-bit pixels store blue, green, red, then the fourth byte, so the
                        // channels go in reverse of RGB.
                        irdata_byte[irdata_byte_rc] = B;
                        irdata_byte[irdata_byte_rc + 1] = G;
                        irdata_byte[irdata_byte_rc + 2] = R;
                        irdata_byte[irdata_byte_rc + 3] = A;
                        irdata_byte_rc = irdata_byte_rc + 4;
                    }
                }
            }
            else if (_model.Contains("812"))
            {
                for (int r = 0; r < height; r++)
                {
                    for (int c = width - 1; c >= 0; c--)
                    {
                        GetColor(irdata_int[r * width + c], max_val, min_val, ref R, ref G, ref B);
                        irdata_byte[irdata_byte_rc] = B;
                        irdata_byte[irdata_byte_rc + 1] = G;
                        irdata_byte[irdata_byte_rc + 2] = R;
                        irdata_byte[irdata_byte_rc + 3] = A;
                        irdata_byte_rc = irdata_byte_rc + 4;
                    }
                }
            }

            // release the last bitmap; irBmp stays null if this one fails, so no stale image is merged
            irBmp?.Dispose();
            irBmp = null;

            // create new bitmap
            try
            {
                Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppRgb);
                BitmapData bits = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
                // One copy of the whole buffer works because a 32-bit row is exactly width*4
                // bytes, matching the array's row size.
                Marshal.Copy(irdata_byte, 0, bits.Scan0, irdata_byte.Length);
                bmp.UnlockBits(bits);

                // Rotate bitmap and save.
                bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                bmp.Save(filename);
                irBmp = bmp; //.Dispose() is called later in MergeImg, or here for the next bitmap
            }
            catch (Exception ex)
            {
                // Errors from creating, rotating or saving the bitmap are printed and swallowed,
                // so the caller carries on.
                Console.WriteLine("Processing failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps a value onto a false-color scale with thresholds t1 to t4 at about 21%, 32%, 42%
        /// and 82% of the range. Red ramps up from t2 to t3; green rises from minimum to t1, stays
        /// full to t3, falls to zero by t4; blue is full to t1, zero from t2, and climbs past t4 to
        /// at most 240. Example with minimum 200, maximum 300: 200 gives (0,0,255), 250 gives
        /// (255,206,0), 300 gives (255,0,240).
        /// </summary>
        public static void GetColor(Int16 value, Int16 maximum, Int16 minimum, ref Byte RR, ref Byte GG, ref Byte BB)
        {
            if (maximum == minimum) maximum++; // a uniform frame has no range; give it one so the scale doesn't divide by zero
            double t1 = 0, t2 = 0, t3 = 0, t4 = 0;
            t1 = minimum + (maximum - minimum) * 0.2121;
            t2 = minimum + (maximum - minimum) * 0.3182;
            t3 = minimum + (maximum - minimum) * 0.4242;
            t4 = minimum + (maximum - minimum) * 0.8182;
            double R = 0, G = 0, B = 0;

            // Equals 255*(value-t2)/(t3-t2), clamped: zero at or below t2, full at or above t3.
            R = 255.0 / (t3 - t2) * value - t2 * 255.0 / (t3 - t2);
            if (R > 255) R = 255;
            else if (R < 0) R = 0;

            if (value > minimum & value < t1)
            {
                G = 255.0 / (t1 - minimum) * value - 255 * minimum / (t1 - minimum);
                if (G > 255) G = 255;
                else if (G < 0) G = 0;
            }
            else if (value >= t1 & value <= t3)
            {
                G = 255;
            }
            else if (value > t3)
            {
                // t3 - t4 is negative, so green falls from 255 at t3 to 0 at t4 and clamps to 0
                // beyond.
                G = 255.0 / (t3 - t4) * value - t4 * 255.0 / (t3 - t4);
                if (G > 255) G = 255;
                else if (G < 0) G = 0;
            }
            else if (value > t4 | value < t1)
            {
                G = 0;
            }

            if (value <= t2)
            {
                B = 255.0 / (t1 - t2) * value - 255 * t2 / (t1 - t2);
                if (B > 255) B = 255;
                else if (B < 0) B = 0;
            }
            else if (value > t2 & value <= t4)
            {
                B = 0;
            }
            else if (value > t4)
            {
                // At maximum this reaches exactly 240, the clamp's top.
                B = 240.0 / (maximum - t4) * value - t4 * 240.0 / (maximum - t4);
                if (B > 240) B = 240;
                else if (B < 0) B = 0;
            }

            // Convert.ToByte rounds each double to the nearest integer; the clamps keep them
            // inside 0 to 255.
            RR = Convert.ToByte(R);
            GG = Convert.ToByte(G);
            BB = Convert.ToByte(B);
        }

        /// <summary>
        /// Fills out_array row by row with bicubic samples of in_array, storing each at the
        /// mirrored column out_x-1-col; CubicInterp also reads columns mirrored, so the two
        /// reversals cancel and left-right order follows the source.
        /// </summary>
        public static void BlInterp(short[] in_array, int in_x, int in_y, ref short[] out_array, int out_x, int out_y)
        {
            for (int row = 0; row < out_y; row++)
            {
                for (int col = 0; col < out_x; col++)
                {
                    // call CubicInterp() at each position
                    double val = CubicInterp(in_x, in_y, out_x, out_y, col, row, in_array);
                    // Negative cubic weights can push results slightly beyond the input's own
                    // range before rounding to short.
                    out_array[row * out_x + out_x - 1 - col] = (short)Math.Round(val);
                }
            }
        }

        /// <summary>
        /// Returns the four sample positions around v and their cubic-kernel weights with a = -0.5,
        /// paired by index. Example v = 2.3: points 1, 2, 3, 4 at distances 1.3, 0.3, 0.7, 1.7 get
        /// weights -0.0735, 0.8155, 0.2895, -0.0315, summing to 1.
        /// </summary>
        public static (double[], int[]) GetCubicWeight(double v)
        {
            double a = -0.5;
            int neighbor = (int)Math.Floor(v); // 領域左界
            double[] dist = new double[4]; // 目標點與附近4點的距離
            double[] point = new double[4]; // 目標點附近4點的座標
            dist[0] = neighbor - v - 1;
            dist[1] = neighbor - v;
            dist[2] = neighbor - v + 1;
            dist[3] = neighbor - v + 2;
            point[0] = neighbor - 1;
            point[1] = neighbor;
            point[2] = neighbor + 1;
            point[3] = neighbor + 2;
            
            // weight[0, 1, 2, 3] is the weight of target pixel outward 4 points (4x4)
            double[] weight = new double[4];
            for (int i = 0; i < 4; i++)
            {
                double x_abs = Math.Abs(dist[i]);
                double y = 0;
                // The first branch covers distances up to 1, the second up to 2; Floor keeps all
                // four within 2, and a distance of exactly 2 keeps weight zero.
                if (x_abs <= 1) y = (a + 2) * x_abs * x_abs * x_abs - (a + 3) * x_abs * x_abs + 1;
                else if (x_abs < 2) y = a * x_abs * x_abs * x_abs - 5 * a * x_abs * x_abs + 8 * a * x_abs - 4 * a;
                weight[i] = y;
            }            

            return (weight, Array.ConvertAll(point, x => (int)x));
        }

        /// <summary>
        /// Returns the bicubic value at output pixel (x, y) by mapping it back to source
        /// coordinates and summing the 4x4 neighbours times the product of their x and y weights.
        /// </summary>
        private static double CubicInterp(int in_x, int in_y, int out_x, int out_y, double x, double y, short[] data)
        {
            // find the coordinate in the data resource
            double coor_x = x * in_x / out_x;
            // Example: an 8-wide source drawn 240 wide maps output column 45 to 45*8/240 = 1.5.
            double coor_y = y * in_y / out_y;

            // Find out the weight formed by the point and 4x4 points
            var (weight_x, point_x) = GetCubicWeight(coor_x);
            var (weight_y, point_y) = GetCubicWeight(coor_y);
            double result = 0;
            // calculate the result with 4x4
            for (int j = 0; j < 4; j++)
            {
                int target_y = point_y[j];
                // Neighbours past an edge are clamped to the nearest edge row or column, so border
                // values repeat instead of being read out of range.
                target_y = target_y < 0 ? 0 : target_y;
                target_y = target_y > in_y - 1 ? in_y - 1 : target_y;
                for (int i = 0; i < 4; i++)
                {
                    int target_x = point_x[i];
                    target_x = target_x < 0 ? 0 : target_x;
                    target_x = target_x > in_x - 1 ? in_x - 1 : target_x;
                    // Columns are read mirrored, counting from the right end of each row.
                    double temp = data[target_y * in_x + in_x - 1 - target_x];
                    result += temp * weight_x[i] * weight_y[j];
                }
            }
            return result;
        }
    }
}
