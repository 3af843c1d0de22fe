using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;


namespace OpenDay_Tracking {
    /// <summary>
    /// Window that draws a fixed grid, a red sphere that follows Traker.PosizioneController every
    /// frame, and a grey cylinder at the origin. All three use one shader program and change only
    /// the "model" and "objectColor" uniforms.
    /// </summary>
    public class Graphics : GameWindow {

        private Matrix4 _viewMatrix;
        private Matrix4 _projectionMatrix;

        private int _shaderProgram;
        private int _vertexShader;
        private int _fragmentShader;

        private int _sphereVao, _sphereVbo, _sphereEbo;
        private int _sphereElementCount;

        private int _cameraVao, _cameraVbo, _cameraEbo;
        private int _cameraElementCount;

        private int _gridVao, _gridVbo;
        private int _gridVertexCount;


        // Camera
        private Vector3 _cameraPosition = new Vector3(0.0f, 300.0f, 1200.0f);
        private Vector3 _cameraTarget = new Vector3(0.0f, 0.0f, 300.0f); // Punto in cui la camera guarda
        private Vector3 _cameraUp = Vector3.UnitY;

        // Palla
        private Vector3 _ballPosition = new Vector3(0.0f, 10.0f, 0.0f);
        private float _ballRadius = 10.0f;
        private Vector4 _ballColor = new Vector4(1.0f, 0.0f, 0.0f, 1.0f);

        // griglia
        private int _gridSize = 20;
        private float _gridSpacing = 100.0f;

        // Colori
        private Vector4 _gridColor = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
        private Vector4 _cameraColor = new Vector4(0.75f, 0.75f, 0.75f, 1.0f);

        /// <summary>
        /// Both events are raised from the overrides below. UpdateFrame fires before the Escape
        /// check. RenderFrame fires after the scene is drawn but before SwapBuffers, so its
        /// handlers can draw on top of the scene.
        /// </summary>
        public event EventHandler<FrameEventArgs>? UpdateFrame;
        public event EventHandler<FrameEventArgs>? RenderFrame;

        public Graphics() : base(GameWindowSettings.Default, new NativeWindowSettings() {
            Title = "OpenTK 3D Scene",
        }) {
        }

        protected override void OnUpdateFrame(FrameEventArgs args) {
            base.OnUpdateFrame(args);
            UpdateFrame?.Invoke(this, args);
            if (KeyboardState.IsKeyDown(OpenTK.Windowing.GraphicsLibraryFramework.Keys.Escape))
                Close();
        }

        protected override void OnLoad() {
            base.OnLoad();

            // Configurazione OpenGL
            GL.ClearColor(0.1f, 0.1f, 0.1f, 1.0f); // Sfondo grigio scuro
            GL.Enable(EnableCap.DepthTest); // Abilita Z-buffer per la profondità

            // Compilazione dei shader
            CompileShaders();

            // Configura Vertex Array Object (VAO) e Vertex Buffer Object (VBO) per la griglia
            SetupGrid();

            // Configura VAO e VBO per la sfera
            SetupSphere();

            // Configura VAO e VBO per la camera
            SetupCameraModel();

            // Fields of type Matrix4 start as all-zero matrices. Without this call the first
            // frames would project every vertex to the same point and show nothing.
            OnResize(new ResizeEventArgs (Size)); // Forza l'aggiornamento della proiezione all'avvio
        }

        /// <summary>
        /// Compile and link failures are only logged, so _shaderProgram keeps its id even when
        /// unusable. The two shader objects can be deleted right after linking: they stay attached
        /// to the program, and GL frees them together with it.
        /// </summary>
        private void CompileShaders() {
            // Vertex Shader (per posizioni e trasformazioni)
            string vertexShaderSource = @"
            #version 330 core
            layout (location = 0) in vec3 aPos;
            uniform mat4 model;
            uniform mat4 view;
            uniform mat4 projection;
            void main()
            {
                gl_Position = projection * view * model * vec4(aPos, 1.0);
            }";
            _vertexShader = GL.CreateShader(ShaderType.VertexShader);
            GL.ShaderSource(_vertexShader, vertexShaderSource);
            GL.CompileShader(_vertexShader);
            CheckShaderErrors(_vertexShader, "Vertex");

            // Fragment Shader (per i colori)
            string fragmentShaderSource = @"
            #version 330 core
            out vec4 FragColor;
            uniform vec4 objectColor;
            void main()
            {
                FragColor = objectColor;
            }";
            _fragmentShader = GL.CreateShader(ShaderType.FragmentShader);
            GL.ShaderSource(_fragmentShader, fragmentShaderSource);
            GL.CompileShader(_fragmentShader);
            CheckShaderErrors(_fragmentShader, "Fragment");

            // Shader Program
            _shaderProgram = GL.CreateProgram();
            GL.AttachShader(_shaderProgram, _vertexShader);
            GL.AttachShader(_shaderProgram, _fragmentShader);
            GL.LinkProgram(_shaderProgram);
            CheckProgramErrors(_shaderProgram);
            GL.DeleteShader(_vertexShader);
            GL.DeleteShader(_fragmentShader);
        }

        /// <summary>
        /// Logs the info log only; loading continues even if compilation failed.
        /// </summary>
        private void CheckShaderErrors(int shader, string type) {
            GL.GetShader(shader, ShaderParameter.CompileStatus, out int result);
            if (result == 0) {
                string infoLog = GL.GetShaderInfoLog(shader);
                Console.WriteLine($"ERROR::SHADER::{type}::COMPILATION_FAILED\n{infoLog}");
            }
        }

        private void CheckProgramErrors(int program) {
            GL.GetProgram(program, GetProgramParameterName.LinkStatus, out int result);
            if (result == 0) {
                string infoLog = GL.GetProgramInfoLog(program);
                Console.WriteLine($"ERROR::PROGRAM::LINKING_FAILED\n{infoLog}");
            }
        }

        /// <summary>
        /// With _gridSize 20 and _gridSpacing 100, gridLength is 1000 and offset is 500. That gives
        /// 21 lines in each direction at -1000, -900, ..., 1000, all at y = -200.
        /// </summary>
        private void SetupGrid() {
            List<Vector3> gridVertices = new List<Vector3>();

            // Linee orizzontali (asse X e Z)
            // Le linee saranno posizionate da Z=-gridSize/2 a Z=+gridSize/2 e X=-gridSize/2 a X=+gridSize/2

            // Sposta la griglia giù di 200 unità lungo l'asse Y
            float yOffset = -200.0f;

            // Parametri della griglia
            float gridLength = _gridSize * _gridSpacing / 2;

            // Parametro per far partire a metà le linee lungo Z
            int offset = (int)(gridLength / 2);

            // Using <= gives _gridSize + 1 lines per direction. Each pass adds 4 vertices, so 84
            // vertices form 42 line segments.
            for (int i = 0; i <= _gridSize; i++) {
                float pos = i * _gridSpacing - gridLength;


                // Lines running along Z span z = -500..1000. Lines running along X still cover z
                // from -1000 to 1000, so near the far edge they extend past the Z lines.
                gridVertices.Add(new Vector3(pos, yOffset, -gridLength + offset));  // Fa partire la griglia a metà
                gridVertices.Add(new Vector3(pos, yOffset, gridLength));           // Fine della griglia

                gridVertices.Add(new Vector3(-gridLength, yOffset, pos));         // Inizio griglia
                gridVertices.Add(new Vector3(gridLength, yOffset, pos));          // Fine griglia
            }

            _gridVao = GL.GenVertexArray();
            GL.BindVertexArray(_gridVao);

            _gridVbo = GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ArrayBuffer, _gridVbo);
            // Vector3 is tightly packed, so the stride is Vector3.SizeInBytes (12) and the
            // position sits at offset 0. This matches "location = 0" in the vertex shader.
            GL.BufferData(BufferTarget.ArrayBuffer, gridVertices.Count * Vector3.SizeInBytes, gridVertices.ToArray(), BufferUsageHint.StaticDraw);
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, Vector3.SizeInBytes, 0);
            GL.EnableVertexAttribArray(0);

            // DrawArrays with Lines pairs consecutive vertices, so this count must stay even.
            _gridVertexCount = gridVertices.Count;
            GL.BindVertexArray(0); // Unbind VAO
        }


        /// <summary>
        /// 19 rings of 37 vertices give 703 vertices. Longitude 36 repeats the position of
        /// longitude 0, so every ring has the same stride and no index has to wrap.
        /// </summary>
        private void SetupSphere() {
            List<Vector3> vertices = new List<Vector3>();
            List<uint> indices = new List<uint>();

            // Parametri per la sfera (longitudini e latitudini)
            int longitudeSegments = 36;  // Numero di segmenti lungo l'asse longitudinale
            int latitudeSegments = 18;   // Numero di segmenti lungo l'asse latitudinale

            // Calcola i vertici della sfera
            float deltaLongitude = (2.0f * MathF.PI) / longitudeSegments;
            float deltaLatitude = MathF.PI / latitudeSegments;

            // Calcola i vertici della sfera
            for (int latitude = 0; latitude <= latitudeSegments; latitude++) {
                // The poles lie on the Z axis, not Y: each ring lies in a plane of constant z.
                float theta = MathF.PI / 2 - latitude * deltaLatitude;  // Da π/2 a -π/2
                float ringRadius = _ballRadius * MathF.Cos(theta);
                float z = _ballRadius * MathF.Sin(theta);

                for (int longitude = 0; longitude <= longitudeSegments; longitude++) {
                    float phi = longitude * deltaLongitude;

                    float x = ringRadius * MathF.Cos(phi);  // Posizione X
                    float y = ringRadius * MathF.Sin(phi);  // Posizione Y

                    vertices.Add(new Vector3(x, y, z));
                }
            }

            // Genera gli indici per creare la sfera
            for (int latitude = 0; latitude < latitudeSegments; latitude++) {
                // p0 is the first vertex of this ring and p1 the same longitude one ring further.
                // The stride is longitudeSegments + 1 because of the repeated seam vertex.
                uint p0 = (uint)latitude * (uint)(longitudeSegments + 1);
                uint p1 = p0 + (uint)longitudeSegments + 1;

                for (int longitude = 0; longitude < longitudeSegments; longitude++, p0++, p1++) {
                    // Ring 0 is the north pole, with all 37 vertices at one point. The triangle
                    // using two of its vertices would have no area, so it is skipped.
                    if (latitude != 0) {
                        indices.Add(p0);
                        indices.Add(p1);
                        indices.Add(p0 + 1);
                    }

                    // The last band touches the south pole, so the triangle with two pole vertices
                    // is skipped there. Total: 36 * 34 = 1224 triangles, 3672 indices.
                    if (latitude != latitudeSegments - 1) {
                        indices.Add(p0 + 1);
                        indices.Add(p1);
                        indices.Add(p1 + 1);
                    }
                }
            }

            _sphereVao = GL.GenVertexArray();
            GL.BindVertexArray(_sphereVao);

            // VBO per i vertici
            _sphereVbo = GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ArrayBuffer, _sphereVbo);
            GL.BufferData(BufferTarget.ArrayBuffer, vertices.Count * Vector3.SizeInBytes, vertices.ToArray(), BufferUsageHint.StaticDraw);

            // EBO per gli indici
            _sphereEbo = GL.GenBuffer();
            // Binding the element buffer while the VAO is bound records it in the VAO. That is why
            // the VAO is unbound before the element buffer is unbound; the reverse order would
            // detach the indices from the VAO.
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, _sphereEbo);
            GL.BufferData(BufferTarget.ElementArrayBuffer, indices.Count * sizeof(uint), indices.ToArray(), BufferUsageHint.StaticDraw);

            // Position attribute
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, Vector3.SizeInBytes, 0);
            GL.EnableVertexAttribArray(0);

            _sphereElementCount = indices.Count;
            GL.BindVertexArray(0);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
        }


        /// <summary>
        /// Cylinder with its axis along X, from x = -80 to x = 80, radius 15. Even vertex 2*i is on
        /// the -80 end and odd vertex 2*i+1 on the +80 end. Pair 36 repeats pair 0, giving 74 ring
        /// vertices.
        /// </summary>
        private void SetupCameraModel() {
            List<Vector3> cameraVertices = new List<Vector3>();
            List<uint> cameraIndices = new List<uint>();
            // Parametri del cilindro
            float cylinderRadius = 15.0f;  // Raggio del cilindro (circonferenza)
            float cylinderHeight = 160.0f;  // Altezza del cilindro
            int segments = 36;             // Numero di segmenti per la circonferenza
            float deltaAngle = (2.0f * MathF.PI) / segments; // Angolo tra i segmenti

            // Calcolare i vertici del cilindro (circonferenza e altezza)
            for (int i = 0; i <= segments; i++) {
                float angle = i * deltaAngle;
                float y = cylinderRadius * MathF.Cos(angle);
                float z = cylinderRadius * MathF.Sin(angle);

                cameraVertices.Add(new Vector3(-cylinderHeight / 2, y, z));  // Parte superiore
                cameraVertices.Add(new Vector3(cylinderHeight / 2, y, z));   // Parte inferiore
            }

            // Calcolare gli indici per formare il cilindro (per collegare i vertici superiori e inferiori)
            for (uint i = 0; i < segments; i++) {
                uint topStart = i * 2;
                uint topEnd = topStart + 1;
                // Since i is below 36, i + 1 is at most 36 and the modulo never changes it. The
                // last quad closes onto the repeated pair at angle 2π.
                uint bottomStart = (uint)((i + 1) % (segments + 1)) * 2;
                uint bottomEnd = bottomStart + 1;

                // Aggiungi gli indici per il lato del cilindro
                cameraIndices.Add(topStart);
                cameraIndices.Add(topEnd);
                cameraIndices.Add(bottomStart);
                cameraIndices.Add(bottomStart);
                cameraIndices.Add(topEnd);
                cameraIndices.Add(bottomEnd);
            }

            // Aggiungere i vertici per le basi del cilindro
            uint topCenter = (uint)cameraVertices.Count;
            // The centres are appended after the 74 ring vertices, so topCenter is 74 and
            // bottomCenter is 75, and the ring indices above stay valid.
            cameraVertices.Add(new Vector3(-cylinderHeight / 2, 0, 0));  // Centro della base superiore
            uint bottomCenter = (uint)cameraVertices.Count;
            cameraVertices.Add(new Vector3(cylinderHeight / 2, 0, 0));   // Centro della base inferiore

            // Aggiungere gli indici per le basi del cilindro
            for (uint i = 0; i < segments; i++) {
                // The +80 cap lists its ring vertices in the opposite order to the -80 cap. Sides
                // and caps together make 432 indices.
                uint nextIndex = (i + 1) % (uint)(segments + 1);

                // Base superiore
                cameraIndices.Add(topCenter);
                cameraIndices.Add(i * 2);
                cameraIndices.Add(nextIndex * 2);

                // Base inferiore
                cameraIndices.Add(bottomCenter);
                cameraIndices.Add(nextIndex * 2 + 1);
                cameraIndices.Add(i * 2 + 1);
            }

            // Configura VAO, VBO e EBO per il modello della camera
            _cameraVao = GL.GenVertexArray();
            GL.BindVertexArray(_cameraVao);

            _cameraVbo = GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ArrayBuffer, _cameraVbo);
            GL.BufferData(BufferTarget.ArrayBuffer, cameraVertices.Count * Vector3.SizeInBytes, cameraVertices.ToArray(), BufferUsageHint.StaticDraw);

            _cameraEbo = GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, _cameraEbo);
            GL.BufferData(BufferTarget.ElementArrayBuffer, cameraIndices.Count * sizeof(uint), cameraIndices.ToArray(), BufferUsageHint.StaticDraw);

            // Position attribute per il cilindro
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, Vector3.SizeInBytes, 0);
            GL.EnableVertexAttribArray(0);

            _cameraElementCount = cameraIndices.Count;
            GL.BindVertexArray(0);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
        }



        protected override void OnRenderFrame(FrameEventArgs args) {
            base.OnRenderFrame(args);

            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            // Use shaders
            GL.UseProgram(_shaderProgram);

            // **Trasmetti le matrici di trasformazione allo shader**
            GL.UniformMatrix4(GL.GetUniformLocation(_shaderProgram, "view"), false, ref _viewMatrix);
            // View and projection are set once per frame; only model and colour change between the
            // three draws. Depth testing is on, so draw order does not decide what hides what.
            GL.UniformMatrix4(GL.GetUniformLocation(_shaderProgram, "projection"), false, ref _projectionMatrix);

            // **Disegna la griglia**
            var gridModelMatrix = Matrix4.Identity; // La griglia non deve essere trasformata
            GL.UniformMatrix4(GL.GetUniformLocation(_shaderProgram, "model"), false, ref gridModelMatrix);
            GL.Uniform4(GL.GetUniformLocation(_shaderProgram, "objectColor"), _gridColor);
            GL.BindVertexArray(_gridVao);
            GL.DrawArrays(PrimitiveType.Lines, 0, _gridVertexCount);

            // X and Y change sign and Z is kept. For example (10, 20, 30) is drawn at (-10, -20,
            // 30).
            var p = Traker.PosizioneController;
            _ballPosition.X = -(float)p.X;
            _ballPosition.Y = -(float)p.Y;
            _ballPosition.Z = (float)p.Z;

            // **Disegna la palla con la posizione aggiornata**
            var sphereModelMatrix = Matrix4.CreateTranslation(_ballPosition);
            GL.UniformMatrix4(GL.GetUniformLocation(_shaderProgram, "model"), false, ref sphereModelMatrix);
            GL.Uniform4(GL.GetUniformLocation(_shaderProgram, "objectColor"), _ballColor);
            GL.BindVertexArray(_sphereVao);
            GL.DrawElements(PrimitiveType.Triangles, _sphereElementCount, DrawElementsType.UnsignedInt, 0);

            // **Disegna la camera**
            Vector3 cameraOffset = new Vector3(0f, 0f, 0f);
            // A zero translation, so the cylinder always sits at the world origin.
            var cameraModelMatrix = Matrix4.CreateTranslation(cameraOffset);
            GL.UniformMatrix4(GL.GetUniformLocation(_shaderProgram, "model"), false, ref cameraModelMatrix);
            GL.Uniform4(GL.GetUniformLocation(_shaderProgram, "objectColor"), _cameraColor);
            GL.BindVertexArray(_cameraVao);
            GL.DrawElements(PrimitiveType.Triangles, _cameraElementCount, DrawElementsType.UnsignedInt, 0);

            RenderFrame?.Invoke(this, args);
            SwapBuffers();
        }



        /// <summary>
        /// Both matrices are rebuilt here and only here. Changes to _cameraPosition, _cameraTarget
        /// or _cameraUp show up only at the next resize.
        /// </summary>
        protected override void OnResize(ResizeEventArgs e) {
            base.OnResize(e);

            // The far plane of 10000 covers the whole grid. From (0, 300, 1200), the farthest grid
            // corner at (±1000, -200, -1000) is about 2470 away.
            GL.Viewport(0, 0, Size.X, Size.Y);

            // **Matrice di proiezione prospettica**
            _projectionMatrix = Matrix4.CreatePerspectiveFieldOfView(
                MathHelper.DegreesToRadians(50.0f), // Campo visivo di 50 gradi
                (float)Size.X / (float)Size.Y,      // Rapporto larghezza/altezza
                0.1f,                               // Piano di clipping vicino
                10000.0f                            // Piano di clipping lontano
            );

            // **Matrice di vista (posizione della camera)**
            _viewMatrix = Matrix4.LookAt(
                _cameraPosition,      // Posizione della camera all'indietro e all'alto
                _cameraTarget,        // Punto verso cui guarda la camera
                _cameraUp             // Asse relativo "sopra" nella scena
            );
        }

        /// <summary>
        /// The shader objects themselves were already deleted in CompileShaders; only the program,
        /// VAOs and buffers are freed here.
        /// </summary>
        protected override void OnUnload() {
            base.OnUnload();
            GL.DeleteProgram(_shaderProgram);

            // Pulisci i VAO, VBO e EBO
            GL.DeleteVertexArray(_sphereVao);
            GL.DeleteBuffer(_sphereVbo);
            GL.DeleteBuffer(_sphereEbo);
            GL.DeleteVertexArray(_gridVao);
            GL.DeleteBuffer(_gridVbo);
            GL.DeleteVertexArray(_cameraVao);
            GL.DeleteBuffer(_cameraVbo);
            GL.DeleteBuffer(_cameraEbo);

        }
    }
}
