/*
 * Holds the role description texts in Japanese and English and picks one by role index and locale.
 * IsJapanese turns a locale string into the language flag that Build takes. It also decides the
 * language for RoleChatRules.Status.
 */
using System;

namespace GuestMedic;

internal static class RoleExplanationText
{
    /// <summary>
    /// Each entry is indexed by role number. This array and English both hold 28 entries in the
    /// same order, from Medic at index 0 to Influencer at index 27, so a role added or moved in one
    /// must change in the other. Most entries end with a drawback sentence after a newline. The
    /// Burger, DemonLord and Trader entries have none.
    /// </summary>
    private static readonly string[] Japanese=
    [
        "メディックは専用の回復ドローンを所持しており使用すると近くの味方を回復できる。目を瞑ることで回復ドローンを呼び寄せることもできる。さらに味方のデスヘッドをつかむことで蘇生もできる。蘇生にはクールタイムがある。\n短所として近接武器のダメージが下がる。",
        "メカニックは貴重品の扱いに長ける。破損した貴重品をつかんだ状態で目を細めると修理できる。修理には限度があり一度能力を使い切るとクールタイムが発生する。プレイヤーに不利な効果を発動する貴重品の効果を抑えられ、メカニックが貴重品を持っている間は壊れにくくなる。\n短所として受けるダメージが少し上がる。",
        "タンクは仲間を守れる。基礎体力が大幅に上昇し、周囲の味方が受けるダメージを肩代わりする。怒りの表情になると少しの間無敵になるがこれにはクールタイムがある。\n短所としてスピードアップグレードが2下がる。",
        "バードは長時間の飛行ができる。最初から二段ジャンプが使用でき空中タンブルで飛行も可能。落下ダメージが無効になる。奈落への落下は対象外。\n短所として受けるダメージが少し上がる。",
        "ブロウラーは格闘が得意。タンブルアタックをするごとに最大5回まで威力が上がる。近接武器にコンボの要素が追加され連続して攻撃を行うとダメージが上がっていく。\n短所として遠隔武器のダメージが下がる。",
        "バーガーの能力はハンバーガーの頭を装備している場合にのみ使える。タンブル状態の時に味方につかまれると自分の体力を味方に分け与える。通常の分け与えよりもかなり多く回復する。デスヘッド状態でも味方の体力を継続回復できる。",
        "スカウトは索敵と奇襲に長ける。専用のトラッカーは敵の方角と種類を通知し、インタラクトで通常の貴重品トラッカーとしても使える。敵に発見されていない時の攻撃はボーナスダメージが入る。\n短所としてスピードアップグレードが1下がる。",
        "トラッパーは自分が所持している罠を複製できる。複製方法は真下を向いてしゃがむだけ。所持品で一番左にある罠から複製される。複製の残り回数はテキストで通知されゼロになると所持品からも消える。トラッパーの設置する罠にはデコイ機能が付く。所持品に罠が無くトラック内にある場合トラック内から所持品に移動する。\n短所として遠隔武器のダメージが少し下がる。",
        "ボマーは怒り表情になると3秒後に自爆する。爆発直前の体力量によって自爆のダメージは大きくなり、自爆によって敵を倒すことに成功するとその場で復活できる。ただし自爆するごとに復活後の体力が下がっていく。敵に倒されることによっても自爆可能。所持品にグレネードが無くトラック内にある場合トラック内から所持品に移動する。\n短所として受けるダメージが上がる。",
        "ブレイダーは専用の双剣を持つ。この双剣は一部の敵を短時間スタンさせられるがダメージは通常の剣より少し低い。双剣はエネルギー切れ後もダメージ1で使い続けられる。双剣を見失ったら目をつむることで手元に返ってくる。通常の剣を使う場合はダメージが上がる。\n短所として遠隔武器のダメージが下がる。",
        "イーターは喜びの表情をすることで小さめの貴重品を吸収できる。吸収した価値は体内に蓄積され回収機に自分が入ることで清算できる。ただし死亡すると蓄積額が半減する。\n短所として筋力アップグレードが2下がる。",
        "ゾンビは死亡後が強化される。デスヘッドバッテリーが長く続きデスヘッド状態でのジャンプもしやすくなる。デスヘッド状態で敵に触れるとダメージを与えられ、勢いよくぶつかるとスタンもできる。さらにゾンビのデスヘッドに触れている敵は小ダメージを受け続ける。\n短所として自分のデスヘッドをつかんだ味方に小ダメージを与える。",
        "マッスルは非常に高い筋力を持ち、敵をつかんで転倒させるまでの時間が大幅に短縮される。またダニやノームをつかんだ瞬間に潰すことができ、オーバーチャージによるノックバックもしなくなる。ただし重いものを持ち続けていると疲労が蓄積し筋力が徐々に下がる。一定時間待つことで筋力は回復する。\n短所としてあらゆる遠隔武器と罠や投稿武器などが使用不可能になる。",
        "ネゴシエーターはタックスマンと仲が良い。回収所で規定額に達した時、自分が枠内に入れば回収が行われなくなり、テキストで交渉と発すると金額が変動することがある。さらに目を細めることで回収所で貴重品を高く積み上げることによるボーナスが貰える。ショップでは割引の成功確率が上がり、テキストで交渉と発すると商品が増えることがある。\n短所としてスタミナアップグレードが1下がる。",
        "マグネットは磁力を自在に操れる。目を細めると周囲の物と視線の先にある物を全て引き寄せる。目を見開くと周囲の物を自身から引き離す。ただし能力使用中は毎秒ダメージを受ける。能力によって消耗した体力は一定時間経過で元に戻る。\n短所として鉄製の武器はダメージが半減する。",
        "メイジは杖が無くても魔法が使える。テキストチャットでGと打つとグラビティ、Rと打つとロール、Sと打つとスターの魔法を放つ。魔法を使うたび体力を失うが一定時間経過で元に戻る。杖を使った魔法は効果が少し長くなる。小技としてSを末尾に付けて発すると魔法を保持でき、目を見開くことで保持した魔法を発動することもできる。\n短所として体力アップグレードが1下がる。",
        "キングは存在するだけで味方を鼓舞する。キングが生存している間は全プレイヤーのあらゆるアップグレード値が上昇する。さらにキングの近くにいる味方においては筋力や与えるダメージも増加する。目を見開くと前方にいる敵を一定時間スタンさせることができる。\n短所としてキングが死亡すると全プレイヤーのあらゆるアップグレード値が下がる。",
        "アサシンは敵に見つかりづらくなり、初期からタンブルクライムが使える。瞑目することで専用の投げナイフを出せる。投げナイフは手を離すと視線方向に飛ばすことができ、背後からであれば一撃で敵を葬ることができるが消費エネルギーが3倍になる。\n短所として体力アップグレードが1下がる。",
        "スパーキーは運動をエネルギーに変換する。専用のスタンガンを持ち、動くことによってスタンガンのエネルギーがチャージされる。スタンガンのエネルギー消費量に応じて所持品のエネルギーが回復する。さらにスパーキーがボルトザップを使用すると5点バーストになる。\n短所として体力アップグレードが1下がる。",
        "ミミックは味方の能力を模倣する。喜びの表情で味方をつかむとその味方のアップグレード値とアイテムを自身にコピーできる。コピーの持続時間は15分間で、屈伸することでも解除できる。武器はリチャージできず回復系のアイテムもコピーできない。\n短所として体力アップグレードが1下がる。",
        "ソニックは素早く走れる。最初からスプリントが速く、怒り表情になることでスピードモードになりスプリントで敵にダメージも与えられる。これには疲労蓄積もあるが時間経過で回復する。移動しながらタンブルするとスピンアタックも可能。\n短所として受けるダメージが少し上がる。",
        "ガンスリンガーは銃の扱いに優れる。人間の銃を使用している時は発射速度が上昇し、立ち止まって撃つことで敵に必中するようになる。銃を縦に回転させるとトラックのエナジーを使い弾をリロードできる。人間の銃を高速連射するとダメージが半減するがリロード時のエネルギー消費が3分の1になる。\n短所としてステージ完了時は働きに見合った報酬を要求する。",
        "シャーマンは味方が死亡した際やデスヘッドが近くにある時に通知される。敵のオーブに触れると壊れなくなり、目を瞑るとオーブを吸収し体力を回復させられる。レベル20以降では目を見開くことでオーブの爆発を意図的に起こすことも可能。\n短所としてスタミナアップグレードが1下がる。",
        "デーモンロードはステージ開始時の体力とスタミナが高い値に固定されるが、常時ダメージを受け続ける。さらに回復アイテムと全ての武器が使用不可になる。オーブを必要数吸収することで以下の能力を得る。目を見開くと発動できる強化ヴォイド、怒り表情になると発動できる破壊光線、目を細めると発動できる念力など。味方をつかむと味方の体力を吸収し、死亡時は吸収した量に応じた体力量で復活することができる。",
        "トレーダーは仲間のアップグレードを促す。独自に改良されたフェーズブリッジの上に貴重品を置くことで、合計価値に応じたアップグレードと交換することができる。交換方法は貴重品を置いた状態でフェーズブリッジの操作パネルを2回つかむだけ。最低価値に満たない場合は交換できない。",
        "ライダーはハウラーなどの乗り物に乗った際の激突ダメージを3倍にする。またカートに乗った状態でカートを掴んで移動する速度が増加し、カートに乗った状態で敵に激突すると激突ダメージを与える。\n短所としてスタミナアップグレードが1下がる。",
        "ジェットは怒り表情になるとジェットモードになりタンブル時に強力なジェット噴射をする。ジェットタンブルによる激突攻撃も可能。また専用のブロワーを所持しており、このブロワーに限り風圧が通常の3倍となる。\n短所として筋力アップグレードが1下がる。",
        "インフルエンサーのトランシーバーは上に投げることで追従するようになる。さらに接続先のトランシーバー越しに敵に声を発すると敵を集める。敵がたどり着けない高所などでは効果が発動しない。インフルエンサーが声を発すると周囲の味方はスタミナが全回復する。\n短所として敵から優先的に狙われる。",
    ];

    /// <summary>
    /// The drawback sentences for Medic, Brawler, Blader, Trapper and Magnet match the multipliers
    /// in RoleDrawbackDamageRules.Damage: 80 for Medic melee, 80 for Brawler and Blader ranged, 90
    /// for Trapper ranged and 50 for Magnet metal weapons. Changing a percentage there without
    /// changing the text here puts them out of step. The Muscle melee bonus of 110 has no matching
    /// sentence.
    /// </summary>
    private static readonly string[] English=
    [
        "The Medic carries a dedicated healing drone that heals nearby allies when used. Close your eyes to call the healing drone to your hands. You can also revive allies by grabbing their death heads. Reviving has a cooldown.\nAs a drawback, melee weapon damage is reduced.",
        "The Mechanic excels at handling valuables. Hold a damaged valuable and narrow your eyes to repair it. Repairs have a limit; once the ability is used up, a cooldown begins. The Mechanic can suppress effects from valuables that harm or hinder players, and valuables are harder to break while held by the Mechanic.\nAs a drawback, incoming damage is slightly increased.",
        "The Tank protects allies. Base health is greatly increased, and the Tank takes damage on behalf of nearby allies. Making an angry expression grants brief invincibility, with a cooldown between uses.\nAs a drawback, Speed upgrade levels are reduced by two.",
        "The Bird can fly for extended periods. Double jump is available from the start, and tumbling in midair allows flight. Fall damage is negated, but falling into a death pit is not covered.\nAs a drawback, incoming damage is slightly increased.",
        "The Brawler excels at close combat. Each tumble attack increases its power, stacking up to five times. Melee weapons gain a combo mechanic that increases damage with consecutive attacks.\nAs a drawback, ranged weapon damage is reduced.",
        "The Burger can use their abilities only while wearing the hamburger head. When an ally grabs you while you are tumbling, you share your health with them, healing them much more than normal health sharing. You can also continuously heal allies while in death head form.",
        "The Scout excels at reconnaissance and ambushes. The dedicated tracker indicates enemy directions and identifies enemy types. Press Interact to use it as a regular Valuable Tracker. Attacks made while undetected deal bonus damage.\nAs a drawback, Speed upgrade levels are reduced by one.",
        "The Trapper can duplicate traps they carry. Simply look straight down and crouch to create a copy. The leftmost trap in the inventory is used first. The remaining number of copies is announced in text, and when it reaches zero, the original trap also disappears from the inventory. Traps placed by the Trapper also act as decoys that lure enemies. If you have no traps in your inventory but there are traps in the truck, a trap is transferred from the truck to your inventory.\nAs a drawback, ranged weapon damage is slightly reduced.",
        "The Bomber self-destructs 3 seconds after making an angry expression. Self-destruct damage increases with the amount of health immediately before the explosion. If the explosion kills an enemy, the Bomber can revive on the spot. However, repeated self-destructs reduce the health restored upon revival. Being killed by an enemy also triggers self-destruction. If you have no grenades in your inventory but there are grenades in the truck, a grenade is transferred from the truck to your inventory.\nAs a drawback, incoming damage is increased.",
        "The Blader carries dedicated twin swords. These swords can briefly stun certain enemies, but deal slightly less damage than normal swords. The twin swords remain usable after running out of energy, dealing 1 damage per hit. If you lose sight of them, close your eyes to bring them back to your hands. Normal swords deal more damage when used by the Blader.\nAs a drawback, ranged weapon damage is reduced.",
        "The Eater can absorb smaller valuables by making a joyful expression. Their value is stored inside the Eater and can be cashed in by entering the extraction machine. However, dying halves the stored value.\nAs a drawback, Strength upgrade levels are reduced by two.",
        "The Zombie becomes stronger after death. The Death Head Battery lasts longer, and jumping as a death head becomes easier. Touching enemies as a death head deals damage, and hitting them with enough force can also stun them. Enemies touching the Zombie's death head also continue to take small amounts of damage.\nAs a drawback, allies holding your death head take small amounts of damage.",
        "The Muscle has exceptionally high strength and takes much less time to knock enemies down by grabbing them. Ticks and Gnomes can be crushed immediately upon being grabbed, and overcharge no longer causes knockback. However, holding heavy objects for too long builds up fatigue and gradually reduces strength. Strength recovers after waiting for a while.\nAs a drawback, all ranged weapons, traps, and throwable weapons cannot be used.",
        "The Negotiator is on good terms with the Taxman. Once the quota is met at an extraction point, standing inside its boundary prevents extraction, and saying negotiate in text chat can change the value of the valuables. Squint your eyes to enable a bonus for stacking valuables high at an extraction point. In shops, discounts are more likely to succeed, and saying negotiate in text chat can add more stock.\nAs a drawback, Stamina upgrade levels are reduced by one.",
        "The Magnet freely controls magnetism. Narrow your eyes to pull in everything around you and in your line of sight. Open your eyes wide to push nearby objects away from you. However, you take damage every second while using these abilities. The health consumed by these abilities is restored after some time has passed.\nAs a drawback, iron weapons deal half damage.",
        "The Mage can use magic without a staff. Type G in text chat to cast Gravity, R to cast Roll, or S to cast Star. Each spell costs health, which is restored after some time. Magic cast with a staff lasts slightly longer. As a handy trick, add S to the end of a spell command to hold that spell ready. You can then cast the held spell by opening your eyes wide.\nAs a drawback, Health upgrade levels are reduced by one.",
        "The King inspires allies simply by being there. While the King is alive, all upgrade levels are increased for every player. Allies near the King also gain additional strength and deal more damage. Opening your eyes wide stuns enemies in front of you for a limited time.\nAs a drawback, when the King dies, all upgrade levels are reduced for every player.",
        "The Assassin is harder for enemies to detect and can use Tumble Climb from the start. Close your eyes to summon a dedicated throwing knife. Release the knife to launch it in the direction you are looking. Attacking from behind can kill an enemy in one hit, but consumes three times as much energy.\nAs a drawback, Health upgrade levels are reduced by one.",
        "Sparky converts movement into energy. Sparky carries a dedicated Prodzap that recharges through movement. Energy consumed by the Prodzap recharges items in the inventory according to the amount consumed. In addition, Bolt Zaps fire five-shot bursts when used by Sparky.\nAs a drawback, Health upgrade levels are reduced by one.",
        "The Mimic imitates allies' abilities. Grab an ally while making a joyful expression to copy their upgrade levels and items onto yourself. The copy lasts for fifteen minutes and can also be canceled by crouching and standing repeatedly. Copied weapons cannot be recharged, and healing items cannot be copied.\nAs a drawback, Health upgrade levels are reduced by one.",
        "Sonic runs quickly. Sprinting is faster from the start, and making an angry expression activates Speed mode, allowing you to damage enemies by sprinting into them. This also builds up fatigue, which recovers over time. Tumbling while moving also allows a spin attack.\nAs a drawback, incoming damage is slightly increased.",
        "The Gunslinger excels at handling guns. When using a Human Gun, their fire rate increases, and firing while standing still makes their shots against enemies unerring. Spinning the gun vertically reloads it using the truck's energy. Firing a Human Gun in rapid succession halves its damage, but reduces the energy consumed when reloading those shots to one third.\nAs a drawback, the Gunslinger demands payment commensurate with their contribution when a stage is completed.",
        "The Shaman is notified when an ally dies or a death head is nearby. Touching an enemy orb protects it from breaking, and closing their eyes allows them to absorb the orb to restore health. From level 20 onward, opening their eyes wide also lets them deliberately trigger orb explosions.\nAs a drawback, Stamina upgrade levels are reduced by one.",
        "The DemonLord starts each stage with health and stamina fixed at high values, but continually takes damage. Healing items and all weapons become unusable. Absorbing the required number of orbs unlocks abilities such as an enhanced Void spell activated by opening their eyes wide, a destructive beam activated by making an angry expression, and telekinesis activated by narrowing their eyes. Grabbing an ally drains their health, and upon death, the DemonLord can revive with an amount of health based on how much they have absorbed.",
        "The Trader helps allies gain upgrades. Place valuables on their specially modified Phase Bridge to exchange them for upgrades based on their total value. To trade, simply grab the Phase Bridge control panel twice while valuables are on the bridge. Trades cannot be made if the total value is below the minimum.",
        "The Rider triples impact damage while riding vehicles such as the Hauler. They also move faster by grabbing and moving a cart while riding it, and ramming enemies while riding a cart deals impact damage.\nAs a drawback, Stamina upgrade levels are reduced by one.",
        "The Jet enters Jet Mode with an angry expression, producing a powerful jet burst when tumbling. Jet tumbles can also deal impact damage. The Jet carries a dedicated blower with three times the normal wind force.\nAs a drawback, Strength upgrade levels are reduced by one.",
        "Throw an Influencer's walkie-talkie upward to make it follow you. Speaking to enemies through the connected walkie-talkie draws them toward it. The effect does not work in high places or other locations enemies cannot reach. When the Influencer speaks, nearby allies fully recover their stamina.\nAs a drawback, enemies prioritize targeting the Influencer.",
    ];

    internal static bool IsJapanese(string locale)
    {
        // "ja", "JA" and "ja-JP" match. "jp", "japanese", "jav" and null do not, so any other or
        // missing locale falls back to English.
        return string.Equals(locale,"ja",StringComparison.OrdinalIgnoreCase)||
            locale!=null&&locale.StartsWith("ja-",StringComparison.OrdinalIgnoreCase);
    }

    internal static string Build(int role,bool japanese)
    {
        // The flag only chooses the array, and both arrays share the same indexing.
        var texts=japanese?Japanese:English;
        // A negative or too-large role gives an empty string instead of an exception. The bound
        // comes from the chosen array's own length.
        return role<0||role>=texts.Length?"":texts[role];
    }
}
