/*
 * Shows a 3D player preview in WPF: a body built from meshes loaded once, a swappable face, a
 * uniform whose texture can change, and translucent hair whose triangles are re-sorted back to
 * front as the model turns. The constructor builds the scene. In interactive mode it also wires
 * mouse orbit, wheel zoom and a per-frame callback (Quadro) that spins the model and eases the
 * camera. DefinirRosto, DefinirPele and DefinirUniforme swap geometry or materials without
 * rebuilding the scene. A static kit and event let every loaded interactive viewer follow the
 * user's uniform. Retrato reuses the same class off screen to render a bitmap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using SWMedia = System.Windows.Media;

namespace QuavoRo.Views;

/// <summary>
/// Pré-visualização 3D do jogador: modelo opaco, peças transparentes de cabelo
/// ordenadas por centro a cada rotação, orbitar com o mouse e zoom suave até o rosto.
/// </summary>
public sealed class Visualizador3D : Border
{
    /// <summary>
    /// Framings that IrPara turns into a camera target and distance.
    /// </summary>
    public enum Vista { Corpo, Rosto, Bracos }

    /// <summary>
    /// Meshes and images are loaded on first use and shared by every instance, so the same
    /// MeshGeometry3D objects appear in many viewers; DefinirPele relies on this when it finds the
    /// default head by reference.
    /// </summary>
    private static readonly Lazy<Modelo> Base = new(() => new Modelo());

    private readonly Viewport3D _vista;
    private readonly PerspectiveCamera _camera;
    private readonly AxisAngleRotation3D _giroY;
    private readonly AxisAngleRotation3D _giroX;
    /// <summary>
    /// Opaque parts, clothing and hair live in separate groups, added to the scene in that order so
    /// the translucent hair is drawn last.
    /// </summary>
    private readonly Model3DGroup _opacos = new(), _cabelos = new(), _roupa = new();
    private readonly GeometryModel3D _bracos, _joelhos;
    /// <summary>
    /// Each hair entry keeps its model, the source piece (with per-triangle centers and indices)
    /// and a private mesh whose TriangleIndices Ordenar replaces.
    /// </summary>
    private readonly List<(GeometryModel3D modelo, Servicos.Peca3D peca, MeshGeometry3D malha)> _cabelosAtivos = [];
    /// <summary>
    /// Shirt, shorts and socks only; MostrarUniforme adds or removes them together and reads
    /// _kit[0] as the state of all three.
    /// </summary>
    private readonly List<GeometryModel3D> _kit = [];
    private Material _pele;

    /// <summary>
    /// Camera animation state: the current values, the values at animation start (De) and at the
    /// end (Para); _anima runs 0..1 and 1 means idle.
    /// </summary>
    private Point3D _alvo, _alvoDe, _alvoPara;
    private double _distancia, _distDe, _distPara;
    private double _anima = 1;

    /// <summary>
    /// Last mouse position while dragging, null otherwise; while set, Quadro does not auto-spin.
    /// </summary>
    private Point? _arraste;
    private DateTime _ultimaOrdem;
    private bool _girar;

    /// <summary>Qual parte do corpo o enquadramento mostra agora.</summary>
    public Vista VistaAtual { get; private set; } = Vista.Corpo;

    public Visualizador3D() : this(true) { }

    /// <summary>
    /// With interativo false, no events are wired and the user kit is not applied, leaving a static
    /// scene for Retrato.
    /// </summary>
    public Visualizador3D(bool interativo)
    {
        Background = SWMedia.Brushes.Transparent;
        ClipToBounds = true;

        // The viewport ignores hit tests, so mouse input lands on this Border, which its
        // transparent background makes hit-testable.
        _vista = new Viewport3D { ClipToBounds = true, IsHitTestVisible = false };

        // Vinheta simples atrás do boneco.
        var casca = new Grid();
        casca.Children.Add(new Border
        {
            Background = new RadialGradientBrush(
                SWMedia.Color.FromRgb(42, 42, 38), SWMedia.Color.FromRgb(5, 5, 5))
            {
                Center = new Point(0.5, 0.42), GradientOrigin = new Point(0.5, 0.35),
                RadiusX = 0.75, RadiusY = 0.7
            }
        });
        casca.Children.Add(_vista);
        Child = casca;

        // A near plane of 0.02 leaves room for the minimum zoom distance of 0.35 used by the wheel
        // handler.
        _camera = new PerspectiveCamera { FieldOfView = 28, NearPlaneDistance = 0.02, FarPlaneDistance = 50 };
        _vista.Camera = _camera;

        _giroY = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
        _giroX = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0);

        var m = Base.Value;
        _pele = Pele(m.Pele);
        var cena = new Model3DGroup();
        cena.Children.Add(new AmbientLight(SWMedia.Color.FromRgb(92, 92, 96)));
        cena.Children.Add(new DirectionalLight(SWMedia.Color.FromRgb(178, 174, 168), new Vector3D(-0.5, -0.45, -1)));
        cena.Children.Add(new DirectionalLight(SWMedia.Color.FromRgb(66, 68, 78), new Vector3D(0.9, -0.15, -0.35)));
        cena.Children.Add(new DirectionalLight(SWMedia.Color.FromRgb(70, 70, 64), new Vector3D(0.2, -0.2, 1)));
        cena.Children.Add(Chao());

        // Arms and legs share _pele, so DefinirPele can retexture them by swapping one material.
        _bracos = new GeometryModel3D(m.Bracos, _pele);
        _joelhos = new GeometryModel3D(m.Joelhos, _pele);

        _opacos.Children.Add(_bracos);
        _opacos.Children.Add(_joelhos);

        foreach (var malha in new[] { m.Camisa, m.Calcao, m.Meiao })
        {
            // The back face gets a darkened copy of the fabric, so the inside of the clothing
            // reads as shade when seen through openings.
            var g = new GeometryModel3D(malha, Tecido(m.Uniforme)) { BackMaterial = Dentro(m.Uniforme) };
            _kit.Add(g);
            _roupa.Children.Add(g);
        }
        var chuteira = new MaterialGroup();
        chuteira.Children.Add(new DiffuseMaterial(new SolidColorBrush(SWMedia.Color.FromRgb(24, 24, 26))));
        chuteira.Children.Add(new SpecularMaterial(new SolidColorBrush(SWMedia.Color.FromRgb(90, 90, 90)), 40));
        // Boots are not in _kit, so they stay visible and keep this material when the uniform is
        // hidden or replaced.
        _roupa.Children.Add(new GeometryModel3D(m.Chuteiras, chuteira));

        cena.Children.Add(_opacos);
        cena.Children.Add(_roupa);
        cena.Children.Add(_cabelos);

        // Children apply in order: first the turn about Y, then the tilt about X around a pivot at
        // (0, 1.2, 0), so the tilt stays relative to the viewer whatever the turn.
        var giro = new Transform3DGroup();
        giro.Children.Add(new RotateTransform3D(_giroY));
        giro.Children.Add(new RotateTransform3D(_giroX, new Point3D(0, 1.2, 0)));
        cena.Transform = giro;

        _vista.Children.Add(new ModelVisual3D { Content = cena });
        // The default head is shown, and the camera is placed without animation so the first frame
        // is already framed.
        DefinirRosto(null);
        IrPara(Vista.Corpo, animar: false);

        if (!interativo) return;

        DefinirUniforme(_uniformeUsuario);
        // The static events hold this instance only while it is loaded, so a closed window's viewer
        // is released; loading again re-applies the kit it may have missed.
        Loaded += (_, _) =>
        {
            // Removing before adding keeps repeated Loaded events from attaching the handlers
            // twice.
            UniformeMudou -= AplicarUniforme; UniformeMudou += AplicarUniforme; AplicarUniforme();
            CompositionTarget.Rendering -= Quadro; CompositionTarget.Rendering += Quadro;
        };
        Unloaded += (_, _) => { UniformeMudou -= AplicarUniforme; CompositionTarget.Rendering -= Quadro; };

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2)
            {
                // Duplo clique volta à vista atual, olhando de frente.
                IrPara(VistaAtual);
                // Resets turn and tilt together, and the forced sort then matches hair order to
                // the front view.
                _giroY.Angle = 0;
                _giroX.Angle = 0;
                Ordenar(true);
                return;
            }
            _arraste = e.GetPosition(this);
            CaptureMouse();
            // Grabbing the model stops auto-spin through the property, which also raises
            // GirarMudou.
            Girar = false;
        };
        MouseLeftButtonUp += (_, _) => { _arraste = null; ReleaseMouseCapture(); Ordenar(true); };
        MouseMove += (_, e) =>
        {
            if (_arraste is not { } a) return;
            var p = e.GetPosition(this);
            // Horizontal drag turns 0.55 degrees per pixel with no limit; vertical drag tilts 0.30
            // degrees per pixel, clamped to ±35.
            _giroY.Angle += (p.X - a.X) * 0.55;
            _giroX.Angle = Math.Clamp(_giroX.Angle + (p.Y - a.Y) * 0.30, -35, 35);
            _arraste = p;
            // Throttled sort while dragging; the release handler forces a full sort.
            Ordenar(false);
        };
        MouseWheel += (_, e) =>
        {
            // Zooming only changes the target distance, clamped to 0.35–9.0. Each notch is ×0.87
            // in or ×1.15 out. Restarting from the current position keeps an animation already in
            // progress from jumping, and it still ends on its target.
            _distPara = Math.Clamp(_distPara * (e.Delta > 0 ? 0.87 : 1.15), 0.35, 9.0);
            _distDe = _distancia; _alvoDe = _alvo; _anima = 0;
        };
        Cursor = Cursors.SizeAll;
    }

    /// <summary>
    /// A named method, so the static event can be unsubscribed on Unloaded.
    /// </summary>
    private void AplicarUniforme() => DefinirUniforme(_uniformeUsuario);

    /// <summary>Gira o modelo sozinho a cada quadro enquanto ativo.</summary>
    public bool Girar
    {
        get => _girar;
        // The event fires on every set, even when the value does not change.
        set { _girar = value; GirarMudou?.Invoke(value); }
    }
    public event Action<bool>? GirarMudou;

    #region Uniforme

    // Kit do usuário, compartilhado por todos os visualizadores interativos.
    private static event Action? UniformeMudou;
    /// <summary>
    /// Null until DefinirUniformeUsuario is called; DefinirUniforme then falls back to the default
    /// uniform.
    /// </summary>
    private static BitmapSource? _uniformeUsuario;
    public static void DefinirUniformeUsuario(BitmapSource kit)
    {
        // Only viewers that are currently loaded hear this; the others pick up the kit when they
        // load.
        _uniformeUsuario = kit; UniformeMudou?.Invoke();
    }

    /// <summary>Mostra ou esconde camisa, calção e meião.</summary>
    public bool MostrarUniforme
    {
        get => _roupa.Children.Contains(_kit[0]);
        set
        {
            foreach (var k in _kit)
            {
                // The Contains check keeps a piece from being added twice when the uniform is
                // shown again.
                if (value && !_roupa.Children.Contains(k)) _roupa.Children.Add(k);
                if (!value) _roupa.Children.Remove(k);
            }
        }
    }
    public void IrPara(Vista v, bool animar = true)
    {
        VistaAtual = v;
        // Alvo e distância da câmera para cada enquadramento, em metros do modelo.
        var (alvo, dist) = v switch
        {
            Vista.Rosto => (new Point3D(0, 1.645, 0.020), 0.90),
            Vista.Bracos => (new Point3D(0, 1.120, 0), 2.10),
            _ => (new Point3D(0, 0.920, 0), 4.60)
        };
        // Near an exact multiple of 360, the turn resets to 0. For example, 720.4 % 360 = 0.4
        // snaps to 0, but -359.5 keeps its sign under %, giving 359.5, and is left alone.
        if (v == Vista.Bracos && Math.Abs(_giroY.Angle % 360) < 1)
            _giroY.Angle = 0;
        // Starting from the current interpolated values lets a new framing continue smoothly from
        // mid-animation.
        _alvoDe = _alvo; _distDe = _distancia; _alvoPara = alvo; _distPara = dist;
        _anima = animar ? 0 : 1;
        // Without animation the end values are applied and the camera is placed at once.
        if (!animar) { _alvo = alvo; _distancia = dist; Posicionar(); }
    }

    /// <summary>Troca o rosto exibido; sem pacote, mostra a cabeça-padrão.</summary>
    public void DefinirRosto(Servicos.FacePacote? p)
    {
        // The opaque group is rebuilt with only arms and legs, dropping the previous head before
        // the new one is added.
        _opacos.Children.Clear();
        _opacos.Children.Add(_bracos);
        _opacos.Children.Add(_joelhos);
        _cabelos.Children.Clear();
        _cabelosAtivos.Clear();
        var m = Base.Value;
        // Sem pacote (visualizador avulso): mostra a cabeça-padrão para não ter
        // uma bola no lugar dela.
        if (p is null || p.Pecas.Count == 0)
        {
            // The default head is skinned on both faces; DefinirPele later finds this model
            // through its shared mesh.
            _opacos.Children.Add(new GeometryModel3D(m.Cabeca, _pele) { BackMaterial = _pele });
            _opacos.Children.Add(new GeometryModel3D(m.Olhos, Olho(m.Olho)));
            return;
        }
        foreach (var peca in p.Pecas)
        {
            // Pieces without a texture are skipped.
            if (peca.Cor is null) continue;
            if (!peca.Cabelo)
            {
                // A piece named "eyes" gets the glossier eye material. Other non-hair pieces get
                // skin-style material from their own texture, which DefinirPele does not replace.
                var mat = peca.Nome == "eyes" ? Olho(peca.Cor) : Pele(peca.Cor);
                _opacos.Children.Add(new GeometryModel3D(peca.Malha, mat));
                continue;
            }
            // Malha própria para ordenar os triângulos por centro a cada
            // rotação — cabelo é transparente, e sem isso as camadas se cruzam.
            var c = new MeshGeometry3D
            {
                Positions = peca.Malha.Positions, Normals = peca.Malha.Normals,
                TextureCoordinates = peca.Malha.TextureCoordinates, TriangleIndices = peca.Malha.TriangleIndices
            };
            // Viewport absoluto 0..1 para as UVs caírem direto na textura.
            var pincel = new ImageBrush(peca.Cor) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1) };
            pincel.Freeze();
            var modelo = new GeometryModel3D(c, new DiffuseMaterial(pincel))
                { BackMaterial = new DiffuseMaterial(pincel) };
            _cabelosAtivos.Add((modelo, peca, c));
            _cabelos.Children.Add(modelo);
        }
        // First sort for the current turn.
        Ordenar(true);
    }
    #endregion
    /// <summary>Troca só a textura da pele, sem mexer na geometria — mesmo mecanismo do uniforme.</summary>
    public void DefinirPele(BitmapSource? atlas)
    {
        // Null restores the default skin. Arms, legs and the default head get the new material;
        // face-pack pieces keep theirs.
        _pele = Pele(atlas ?? Base.Value.Pele);
        _bracos.Material = _pele;
        _joelhos.Material = _pele;
        foreach (var g in _opacos.Children.OfType<GeometryModel3D>())
            if (g.Geometry == Base.Value.Cabeca) { g.Material = _pele; g.BackMaterial = _pele; }
    }
    /// <summary>Aplica um kit; sem kit, usa o uniforme padrão.</summary>
    public void DefinirUniforme(BitmapSource? kit)
    {
        kit ??= Base.Value.Uniforme;
        // New frozen materials are built on each call, one pair per uniform piece.
        foreach (var g in _kit) { g.Material = Tecido(kit); g.BackMaterial = Dentro(kit); }
    }

    #region Roupa e chão

    private static ImageBrush Pincel(BitmapSource img)
    {
        // An absolute 0..1 viewport makes mesh UVs address the texture directly; Fant scaling
        // smooths minified textures.
        var b = new ImageBrush(img) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1) };
        RenderOptions.SetBitmapScalingMode(b, BitmapScalingMode.Fant);
        b.Freeze();
        return b;
    }

    private static Material Pele(BitmapSource img)
    {
        var m = new MaterialGroup();
        m.Children.Add(new DiffuseMaterial(Pincel(img)));
        m.Children.Add(new SpecularMaterial(new SolidColorBrush(SWMedia.Color.FromRgb(34, 30, 28)), 22));
        m.Freeze();
        return m;
    }

    private static Material Olho(BitmapSource img)
    {
        var m = new MaterialGroup();
        m.Children.Add(new DiffuseMaterial(Pincel(img)));
        m.Children.Add(new SpecularMaterial(new SolidColorBrush(SWMedia.Color.FromRgb(160, 160, 160)), 60));
        m.Freeze();
        return m;
    }

    private static Material Tecido(BitmapSource img)
    {
        var m = new MaterialGroup();
        m.Children.Add(new DiffuseMaterial(Pincel(img)));
        m.Children.Add(new SpecularMaterial(new SolidColorBrush(SWMedia.Color.FromRgb(30, 30, 30)), 16));
        m.Freeze();
        return m;
    }

    /// <summary>
    /// Inside material: the texture plus a black layer at alpha 110 that darkens it.
    /// </summary>
    private static Material Dentro(BitmapSource img)
    {
        var m = new MaterialGroup();
        m.Children.Add(new DiffuseMaterial(Pincel(img)));
        m.Children.Add(new DiffuseMaterial(new SolidColorBrush(SWMedia.Color.FromArgb(110, 0, 0, 0))));
        m.Freeze();
        return m;
    }
    /// <summary>Disco translúcido sob o boneco, com borda dourada.</summary>
    private static GeometryModel3D Chao()
    {
        // A fan disk: a center vertex plus 49 rim points (i = 0..48, the last equal to the first),
        // an ellipse of 0.62 by 0.50, set just below y = 0.
        var g = new MeshGeometry3D();
        g.Positions.Add(new Point3D(0, 0, 0)); g.TextureCoordinates.Add(new Point(0.5, 0.5));
        const int n = 48;
        for (int i = 0; i <= n; i++)
        {
            var ang = Math.PI * 2 * i / n;
            g.Positions.Add(new Point3D(Math.Cos(ang) * 0.62, -0.004, Math.Sin(ang) * 0.50));
            g.TextureCoordinates.Add(new Point(0.5 + Math.Cos(ang) * 0.5, 0.5 + Math.Sin(ang) * 0.5));
        }
        // Winding (0, i+1, i) gives an upward normal. For i = 0 the cross product of p1 and p0 has
        // only a positive Y component, so the front face looks up.
        for (int i = 1; i <= n; i++) { g.TriangleIndices.Add(0); g.TriangleIndices.Add(i + 1); g.TriangleIndices.Add(i); }
        // Emissive, so lights do not change it. The stops run from dark at the center (alpha 200),
        // through 0.90 (alpha 70) and a gold rim at 0.97, to clear at 1. The transparent back
        // hides the underside when tilted.
        var radial = new RadialGradientBrush(SWMedia.Color.FromArgb(200, 0, 0, 0), SWMedia.Color.FromArgb(0, 0, 0, 0));
        radial.GradientStops.Insert(1, new GradientStop(SWMedia.Color.FromArgb(120, 255, 212, 0), 0.97));
        radial.GradientStops.Insert(1, new GradientStop(SWMedia.Color.FromArgb(70, 0, 0, 0), 0.90));
        return new GeometryModel3D(g, new EmissiveMaterial(radial))
        {
            BackMaterial = new DiffuseMaterial(SWMedia.Brushes.Transparent)
        };
    }
    #endregion
    private sealed class Modelo
    {
        public readonly MeshGeometry3D Camisa = Servicos.Pacote.MalhaRecurso("fm27_shirtShort.malha");
        public readonly MeshGeometry3D Calcao = Servicos.Pacote.MalhaRecurso("fm27_shorts.malha");
        public readonly MeshGeometry3D Meiao = Servicos.Pacote.MalhaRecurso("fm27_socks.malha");
        public readonly MeshGeometry3D Bracos = Servicos.Pacote.MalhaRecurso("fm27_armsHands.malha");
        public readonly MeshGeometry3D Joelhos = Servicos.Pacote.MalhaRecurso("fm27_legs.malha");
        public readonly MeshGeometry3D Chuteiras = Servicos.Pacote.MalhaRecurso("fm27_boots.malha");
        // Cabeça-padrão: cabeça + olhos.
        public readonly MeshGeometry3D Cabeca = Servicos.Pacote.MalhaRecurso("fm27_face.malha");
        public readonly MeshGeometry3D Olhos = Servicos.Pacote.MalhaRecurso("fm27_eyes.malha");
        public readonly BitmapSource Uniforme = Servicos.Pacote.ImagemRecurso("uniforme_fm27.jpg");
        public readonly BitmapSource Pele = Servicos.Pacote.ImagemRecurso("pele_padrao.jpg");
        public readonly BitmapSource Olho = Servicos.Pacote.ImagemRecurso("olho_fm.png");
    }

    #region Câmera e quadro
    // ---- Câmera: interpolação suave até o foco ------------------------------
    private void Quadro(object? s, EventArgs e)
    {
        // Hidden viewers skip all work; the callback stays attached while the viewer is loaded.
        if (!IsVisible) return;
        // Auto-spin adds 0.35 degrees per frame, except while the user drags.
        if (_girar && _arraste is null)
        {
            _giroY.Angle += 0.35;
            Ordenar(false);
        }
        if (_anima < 1)
        {
            // Progress grows 0.06 per frame and reaches 1 after 17 frames. Cubic ease-out t = 1 -
            // (1 - a)^3 front-loads motion; at a = 0.5, t = 0.875.
            _anima = Math.Min(1, _anima + 0.06);
            var t = 1 - Math.Pow(1 - _anima, 3);
            _alvo = new Point3D(
                _alvoDe.X + (_alvoPara.X - _alvoDe.X) * t,
                _alvoDe.Y + (_alvoPara.Y - _alvoDe.Y) * t,
                _alvoDe.Z + (_alvoPara.Z - _alvoDe.Z) * t);
            _distancia = _distDe + (_distPara - _distDe) * t;
            Posicionar();
        }
    }

    private void Posicionar()
    {
        // The camera sits in front on +Z, raised by 6% of the distance, and looks back along that
        // same offset so the target stays centered. At distance 4.6 and target y 0.92 it sits at y
        // 1.196, z 4.6.
        _camera.Position = new Point3D(_alvo.X, _alvo.Y + _distancia * 0.06, _alvo.Z + _distancia);
        _camera.LookDirection = new Vector3D(0, -_distancia * 0.06, -_distancia);
        _camera.UpDirection = new Vector3D(0, 1, 0);
    }

    /// <summary>
    /// Ordena os triângulos do cabelo do mais longe para o mais perto (backtofront),
    /// na direção da câmera compensando a rotação do modelo, para camadas
    /// transparentes empilhadas não brigarem no Z.
    /// </summary>
    private void Ordenar(bool ja)
    {
        if (_cabelosAtivos.Count == 0) return;
        // Unless forced, sorts run at most once per 80 ms.
        if (!ja && (DateTime.Now - _ultimaOrdem).TotalMilliseconds < 80) return;
        _ultimaOrdem = DateTime.Now;
        var rad = _giroY.Angle * Math.PI / 180;
        // The camera's direction expressed in model space: (0, 0, 1) turned back by the model's Y
        // angle. The tilt and camera height are not included.
        var dir = new Vector3D(-Math.Sin(rad), 0, Math.Cos(rad));
        foreach (var (_, peca, malha) in _cabelosAtivos)
        {
            // Pieces without precomputed centers or indices keep their original order.
            if (peca.Centros is null || peca.Indices is null) continue;
            var n = peca.Centros.Length;
            var chave = new double[n];
            var ordem = new int[n];
            for (int i = 0; i < n; i++)
            {
                var c = peca.Centros[i];
                // The key is each triangle center's projection on the camera direction. The
                // ascending sort places the farthest (smallest key) first, so nearer layers draw
                // over it.
                chave[i] = c.X * dir.X + c.Z * dir.Z;
                ordem[i] = i;
            }
            Array.Sort(chave, ordem);
            var indices = new Int32Collection(n * 3);
            foreach (var t in ordem)
            {
                // Indices holds three entries per triangle, in the same order as Centros.
                indices.Add(peca.Indices[3 * t]);
                indices.Add(peca.Indices[3 * t + 1]);
                indices.Add(peca.Indices[3 * t + 2]);
            }
            indices.Freeze();
            // A new frozen collection replaces the old one whole.
            malha.TriangleIndices = indices;
        }
    }
    #endregion

    #region Retrato para o cartão de importação

    /// <summary>
    /// Renderiza um jogador como imagem (para listas) sem tocar na janela ao
    /// vivo: constrói uma cópia nova, renderiza offscreen e descarta.
    /// </summary>
    public static BitmapSource Retrato(Servicos.FacePacote p, BitmapSource pele,
        Vista vista, double giro, int largura, int altura, bool uniforme = true)
    {
        // A separate non-interactive instance, so any live viewer is untouched and no events stay
        // attached.
        var v = new Visualizador3D(interativo: false);
        // Neutraliza o uniforme com um material escuro.
        var neutro = new MaterialGroup();
        neutro.Children.Add(new DiffuseMaterial(new SolidColorBrush(SWMedia.Color.FromRgb(30, 30, 32))));
        neutro.Children.Add(new SpecularMaterial(new SolidColorBrush(SWMedia.Color.FromRgb(40, 40, 40)), 18));
        // A shared dark material replaces the kit textures on both faces.
        foreach (var g in v._kit) { g.Material = neutro; g.BackMaterial = neutro; }
        v.DefinirRosto(p);
        v.DefinirPele(pele);
        v.MostrarUniforme = uniforme;
        // The turn is set before the forced sort, so the hair order matches the rendered angle.
        v._giroY.Angle = giro;
        v.Ordenar(true);
        v.IrPara(vista, animar: false);
        if (vista == Vista.Rosto) // aproxima mais no rosto
        {
            // The face portrait comes closer than the Rosto framing: distance 0.78 instead of
            // 0.90, target at y 1.62 instead of 1.645.
            v._distancia = 0.78;
            v._alvo = new Point3D(0, 1.62, 0.020);
            v.Posicionar();
        }
        v.Width = largura; v.Height = altura;
        // The control is never in a visual tree, so layout is run by hand; at 96 DPI one layout
        // unit equals one pixel.
        v.Measure(new Size(largura, altura));
        v.Arrange(new Rect(0, 0, largura, altura));
        v.UpdateLayout();
        var bmp = new RenderTargetBitmap(largura, altura, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v);
        // Frozen, so the bitmap can be shared, including across threads.
        bmp.Freeze();
        return bmp;
    }
    #endregion
}
