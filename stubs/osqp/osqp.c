/*
 * Stand-in for the OSQP 1.0.0 native library (libosqp.so) that 002_ParkingRobotPlanning loads through
 * OsqpNativeLoader. No registry serves that library here, so this file provides the six functions and
 * the struct layouts exactly as OsqpNativeMethods / OsqpNativeStructures declare them (x64, 32-bit
 * integers, double floats) and solves the convex QP
 *     minimize 0.5 x'Px + q'x  subject to  l <= Ax <= u
 * for real with an operator-splitting (ADMM) iteration: Ruiz scaling, a sparse (skyline, reverse
 * Cuthill-McKee ordered) Cholesky factorisation of P + sigma I + A' diag(rho) A, adaptive rho,
 * infeasibility detection, time and iteration limits and an optional active-set polishing step.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define OSQP_INF 1e30
#define EXPORT __attribute__((visibility("default")))

typedef int OSQPInt;
typedef double OSQPFloat;

typedef struct {
    OSQPInt m, n;
    OSQPInt *p, *i;
    OSQPFloat *x;
    OSQPInt nzmax, nz, owned;
} OSQPCscMatrix;

typedef struct {
    OSQPInt device, linsys_solver, allocate_solution, verbose, profiler_level, warm_starting, scaling, polishing;
    OSQPFloat rho;
    OSQPInt rho_is_vec;
    OSQPFloat sigma, alpha;
    OSQPInt cg_max_iter, cg_tol_reduction;
    OSQPFloat cg_tol_fraction;
    OSQPInt cg_precond, adaptive_rho, adaptive_rho_interval;
    OSQPFloat adaptive_rho_fraction, adaptive_rho_tolerance;
    OSQPInt max_iter;
    OSQPFloat eps_abs, eps_rel, eps_prim_inf, eps_dual_inf;
    OSQPInt scaled_termination, check_termination, check_dualgap;
    OSQPFloat time_limit, delta;
    OSQPInt polish_refine_iter;
} OSQPSettings;

typedef struct {
    char status[32];
    OSQPInt status_val, status_polish;
    OSQPFloat obj_val, dual_obj_val, prim_res, dual_res, duality_gap;
    OSQPInt iter, rho_updates;
    OSQPFloat rho_estimate, setup_time, solve_time, update_time, polish_time, run_time, primdual_int, rel_kkt_error;
} OSQPInfo;

typedef struct {
    OSQPFloat *x, *y, *prim_inf_cert, *dual_inf_cert;
} OSQPSolution;

typedef struct {
    int n, m;
    /* Scaled problem: P as full symmetric CSC (both triangles), A as CSC and CSR copies, q, l, u. */
    int *Pp, *Pi;
    double *Px;
    int *Ap, *Ai;
    double *Ax;           /* scaled A (CSC) */
    int *Rp, *Rj;
    double *Rx;           /* scaled A (CSR) */
    double *q, *l, *u;    /* scaled */
    double *D, *E;        /* variable and constraint scaling */
    double c;             /* cost scaling */
    double *rho_vec;
    /* Cholesky factor of the reduced KKT matrix in a fill-reducing (reverse Cuthill-McKee) order,
       stored as a skyline: row i holds columns first[i]..i starting at start[i]. */
    int *perm, *first;
    long *start;
    double *L, *work_n;
    double *x, *z, *y, *x_prev, *z_prev, *y_prev, *xt, *zt, *rhs, *tmp_n, *tmp_m;
    int has_warm_x, has_warm_y;
} OSQPWorkspace;

typedef struct {
    OSQPSettings *settings;
    OSQPSolution *solution;
    OSQPInfo *info;
    OSQPWorkspace *work;
} OSQPSolver;

enum { SOLVED = 1, SOLVED_INACCURATE = 2, PRIMAL_INFEASIBLE = 3, DUAL_INFEASIBLE = 5,
       MAX_ITER_REACHED = 7, TIME_LIMIT_REACHED = 8, UNSOLVED = 11 };

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (double)ts.tv_sec + 1e-9 * (double)ts.tv_nsec;
}

static double norm_inf(const double *v, int n)
{
    double r = 0.0;
    for (int k = 0; k < n; k++) {
        double a = fabs(v[k]);
        if (a > r) r = a;
    }
    return r;
}

static double dmax(double a, double b) { return a > b ? a : b; }
static double dmin(double a, double b) { return a < b ? a : b; }

/* out = A v (scaled A). */
static void a_mul(const OSQPWorkspace *w, const double *v, double *out)
{
    memset(out, 0, sizeof(double) * (size_t)w->m);
    for (int j = 0; j < w->n; j++)
        for (int k = w->Ap[j]; k < w->Ap[j + 1]; k++)
            out[w->Ai[k]] += w->Ax[k] * v[j];
}

/* out = A' v (scaled A). */
static void at_mul(const OSQPWorkspace *w, const double *v, double *out)
{
    for (int j = 0; j < w->n; j++) {
        double s = 0.0;
        for (int k = w->Ap[j]; k < w->Ap[j + 1]; k++)
            s += w->Ax[k] * v[w->Ai[k]];
        out[j] = s;
    }
}

static void p_mul(const OSQPWorkspace *w, const double *v, double *out)
{
    for (int r = 0; r < w->n; r++) out[r] = 0.0;
    for (int j = 0; j < w->n; j++)
        for (int k = w->Pp[j]; k < w->Pp[j + 1]; k++) out[w->Pi[k]] += w->Px[k] * v[j];
}

/* Solves L L' x = b in place (b in the original variable order). */
static void cholesky_solve(const OSQPWorkspace *w, double *b)
{
    int n = w->n;
    double *y = w->work_n;
    for (int i = 0; i < n; i++) y[w->perm[i]] = b[i];
    for (int i = 0; i < n; i++) {
        const double *row = w->L + w->start[i] - w->first[i];
        double sum = y[i];
        for (int k = w->first[i]; k < i; k++) sum -= row[k] * y[k];
        y[i] = sum / row[i];
    }
    for (int i = n - 1; i >= 0; i--) {
        const double *row = w->L + w->start[i] - w->first[i];
        double xi = y[i] / row[i];
        y[i] = xi;
        for (int k = w->first[i]; k < i; k++) y[k] -= row[k] * xi;
    }
    for (int i = 0; i < n; i++) b[i] = y[w->perm[i]];
}

/* Builds and factors P + shift I + A' diag(weights) A into the skyline L (rows of A visited through
   the CSR copy). Returns 0 on success. */
static int factor(OSQPWorkspace *w, double shift, const double *weights, const int *mask)
{
    int n = w->n;
    long total = w->start[n];
    memset(w->L, 0, sizeof(double) * (size_t)total);
#define SKY(i, j) w->L[w->start[(i)] + (j) - w->first[(i)]]
    for (int j = 0; j < n; j++) {
        int pj = w->perm[j];
        SKY(pj, pj) += shift;
        for (int k = w->Pp[j]; k < w->Pp[j + 1]; k++) {
            int pi = w->perm[w->Pi[k]];
            if (pi >= pj) SKY(pi, pj) += w->Px[k];
        }
    }
    for (int r = 0; r < w->m; r++) {
        if (mask && !mask[r]) continue;
        for (int a = w->Rp[r]; a < w->Rp[r + 1]; a++) {
            int pa = w->perm[w->Rj[a]];
            double va = weights[r] * w->Rx[a];
            for (int b = w->Rp[r]; b < w->Rp[r + 1]; b++) {
                int pb = w->perm[w->Rj[b]];
                if (pb <= pa) SKY(pa, pb) += va * w->Rx[b];
            }
        }
    }
    for (int i = 0; i < n; i++) {
        double *ri = w->L + w->start[i] - w->first[i];
        for (int j = w->first[i]; j <= i; j++) {
            double *rj = w->L + w->start[j] - w->first[j];
            int k0 = w->first[i] > w->first[j] ? w->first[i] : w->first[j];
            double sum = ri[j];
            for (int k = k0; k < j; k++) sum -= ri[k] * rj[k];
            if (j < i) ri[j] = sum / rj[j];
            else {
                if (!(sum > 0.0)) return -1;
                ri[i] = sqrt(sum);
            }
        }
    }
#undef SKY
    return 0;
}

/* Reverse Cuthill-McKee order of the pattern of P + A'A and the skyline it gives. */
static void order_and_profile(OSQPWorkspace *w)
{
    int n = w->n, m = w->m;
    int *deg = calloc((size_t)n, sizeof(int)), *mark = malloc(sizeof(int) * (size_t)n);
    int *adjp = calloc((size_t)n + 1, sizeof(int));
    for (int i = 0; i < n; i++) mark[i] = -1;
    /* count neighbours (with repeats), then fill, then dedupe per node */
    for (int j = 0; j < n; j++)
        for (int k = w->Pp[j]; k < w->Pp[j + 1]; k++) if (w->Pi[k] != j) adjp[j + 1]++;
    for (int r = 0; r < m; r++) {
        int c = w->Rp[r + 1] - w->Rp[r];
        for (int a = w->Rp[r]; a < w->Rp[r + 1]; a++) adjp[w->Rj[a] + 1] += c - 1;
    }
    for (int j = 0; j < n; j++) adjp[j + 1] += adjp[j];
    int *adj = malloc(sizeof(int) * (size_t)(adjp[n] > 0 ? adjp[n] : 1)), *fill = malloc(sizeof(int) * (size_t)n);
    for (int j = 0; j < n; j++) fill[j] = adjp[j];
    for (int j = 0; j < n; j++)
        for (int k = w->Pp[j]; k < w->Pp[j + 1]; k++) if (w->Pi[k] != j) adj[fill[j]++] = w->Pi[k];
    for (int r = 0; r < m; r++)
        for (int a = w->Rp[r]; a < w->Rp[r + 1]; a++)
            for (int b = w->Rp[r]; b < w->Rp[r + 1]; b++)
                if (a != b) adj[fill[w->Rj[a]]++] = w->Rj[b];
    for (int j = 0; j < n; j++) {
        int out = adjp[j];
        for (int k = adjp[j]; k < fill[j]; k++) {
            int v = adj[k];
            if (v == j || mark[v] == j) continue;
            mark[v] = j;
            adj[out++] = v;
        }
        deg[j] = out - adjp[j];
        fill[j] = out;
    }
    /* breadth-first levels from a minimum-degree node of each component, neighbours by degree */
    int *order = malloc(sizeof(int) * (size_t)n), *visited = calloc((size_t)n, sizeof(int));
    int head = 0, tail = 0;
    while (tail < n) {
        int startNode = -1;
        for (int j = 0; j < n; j++) if (!visited[j] && (startNode < 0 || deg[j] < deg[startNode])) startNode = j;
        visited[startNode] = 1;
        order[tail++] = startNode;
        while (head < tail) {
            int v = order[head++];
            int begin = tail;
            for (int k = adjp[v]; k < fill[v]; k++) {
                int u = adj[k];
                if (!visited[u]) { visited[u] = 1; order[tail++] = u; }
            }
            for (int x = begin + 1; x < tail; x++) {
                int key = order[x], y = x - 1;
                while (y >= begin && deg[order[y]] > deg[key]) { order[y + 1] = order[y]; y--; }
                order[y + 1] = key;
            }
        }
    }
    w->perm = malloc(sizeof(int) * (size_t)n);
    for (int i = 0; i < n; i++) w->perm[order[n - 1 - i]] = i;
    w->first = malloc(sizeof(int) * (size_t)n);
    for (int i = 0; i < n; i++) w->first[i] = i;
    for (int j = 0; j < n; j++)
        for (int k = adjp[j]; k < fill[j]; k++) {
            int pj = w->perm[j], pu = w->perm[adj[k]];
            if (pu < w->first[pj]) w->first[pj] = pu;
        }
    w->start = malloc(sizeof(long) * ((size_t)n + 1));
    w->start[0] = 0;
    for (int i = 0; i < n; i++) w->start[i + 1] = w->start[i] + (i - w->first[i] + 1);
    w->L = malloc(sizeof(double) * (size_t)w->start[n]);
    w->work_n = malloc(sizeof(double) * (size_t)n);
    free(deg); free(mark); free(adjp); free(adj); free(fill); free(order); free(visited);
}

/* Row-wise copy of the scaled A, used to assemble A' W A. */
static void build_rows(OSQPWorkspace *w)
{
    int m = w->m, nnz = w->Ap[w->n];
    w->Rp = calloc((size_t)m + 1, sizeof(int));
    w->Rj = malloc(sizeof(int) * (size_t)(nnz > 0 ? nnz : 1));
    w->Rx = malloc(sizeof(double) * (size_t)(nnz > 0 ? nnz : 1));
    for (int k = 0; k < nnz; k++) w->Rp[w->Ai[k] + 1]++;
    for (int r = 0; r < m; r++) w->Rp[r + 1] += w->Rp[r];
    int *next = malloc(sizeof(int) * (size_t)(m > 0 ? m : 1));
    for (int r = 0; r < m; r++) next[r] = w->Rp[r];
    for (int j = 0; j < w->n; j++)
        for (int k = w->Ap[j]; k < w->Ap[j + 1]; k++) {
            int pos = next[w->Ai[k]]++;
            w->Rj[pos] = j;
            w->Rx[pos] = w->Ax[k];
        }
    free(next);
}

static void set_rho_vector(OSQPSolver *s, double rho)
{
    OSQPWorkspace *w = s->work;
    for (int i = 0; i < w->m; i++) {
        if (w->l[i] <= -OSQP_INF * 0.99 && w->u[i] >= OSQP_INF * 0.99) w->rho_vec[i] = 1e-6;
        else if (fabs(w->u[i] - w->l[i]) < 1e-4) w->rho_vec[i] = dmin(1e6, 1e3 * rho);
        else w->rho_vec[i] = rho;
    }
}

static void ruiz_scale(OSQPSolver *s)
{
    OSQPWorkspace *w = s->work;
    int n = w->n, m = w->m;
    double *dd = calloc((size_t)n, sizeof(double));
    double *ee = calloc((size_t)(m > 0 ? m : 1), sizeof(double));
    for (int j = 0; j < n; j++) w->D[j] = 1.0;
    for (int i = 0; i < m; i++) w->E[i] = 1.0;
    w->c = 1.0;
    for (int it = 0; it < s->settings->scaling; it++) {
        for (int j = 0; j < n; j++) {
            double nv = 0.0;
            for (int k = w->Pp[j]; k < w->Pp[j + 1]; k++) nv = dmax(nv, fabs(w->Px[k]));
            for (int k = w->Ap[j]; k < w->Ap[j + 1]; k++) nv = dmax(nv, fabs(w->Ax[k]));
            dd[j] = nv < 1e-4 ? 1.0 : 1.0 / sqrt(nv);
            if (dd[j] > 1e4) dd[j] = 1e4;
        }
        for (int i = 0; i < m; i++) ee[i] = 0.0;
        for (int j = 0; j < n; j++)
            for (int k = w->Ap[j]; k < w->Ap[j + 1]; k++) ee[w->Ai[k]] = dmax(ee[w->Ai[k]], fabs(w->Ax[k]));
        for (int i = 0; i < m; i++) {
            ee[i] = ee[i] < 1e-4 ? 1.0 : 1.0 / sqrt(ee[i]);
            if (ee[i] > 1e4) ee[i] = 1e4;
        }
        for (int j = 0; j < n; j++)
            for (int k = w->Pp[j]; k < w->Pp[j + 1]; k++) w->Px[k] *= dd[w->Pi[k]] * dd[j];
        for (int j = 0; j < n; j++)
            for (int k = w->Ap[j]; k < w->Ap[j + 1]; k++) w->Ax[k] *= ee[w->Ai[k]] * dd[j];
        for (int j = 0; j < n; j++) { w->q[j] *= dd[j]; w->D[j] *= dd[j]; }
        for (int i = 0; i < m; i++) w->E[i] *= ee[i];
        /* cost scaling */
        double pmean = 0.0;
        for (int j = 0; j < n; j++) {
            double nv = 0.0;
            for (int k = w->Pp[j]; k < w->Pp[j + 1]; k++) nv = dmax(nv, fabs(w->Px[k]));
            pmean += nv;
        }
        pmean = n > 0 ? pmean / n : 0.0;
        double cs = dmax(pmean, norm_inf(w->q, n));
        cs = cs < 1e-4 ? 1.0 : 1.0 / cs;
        if (cs > 1e4) cs = 1e4;
        for (int k = 0; k < w->Pp[n]; k++) w->Px[k] *= cs;
        for (int j = 0; j < n; j++) w->q[j] *= cs;
        w->c *= cs;
    }
    for (int i = 0; i < m; i++) {
        if (w->l[i] > -OSQP_INF) w->l[i] *= w->E[i];
        if (w->u[i] < OSQP_INF) w->u[i] *= w->E[i];
    }
    free(dd);
    free(ee);
}

EXPORT const char *osqp_version(void) { return "1.0.0"; }

EXPORT void osqp_set_default_settings(OSQPSettings *st)
{
    if (!st) return;
    memset(st, 0, sizeof(*st));
    st->allocate_solution = 1;
    st->warm_starting = 1;
    st->scaling = 10;
    st->polishing = 0;
    st->rho = 0.1;
    st->rho_is_vec = 1;
    st->sigma = 1e-6;
    st->alpha = 1.6;
    st->cg_max_iter = 20;
    st->cg_tol_reduction = 10;
    st->cg_tol_fraction = 0.15;
    st->adaptive_rho = 1;
    st->adaptive_rho_interval = 0;
    st->adaptive_rho_fraction = 0.4;
    st->adaptive_rho_tolerance = 5.0;
    st->max_iter = 4000;
    st->eps_abs = 1e-3;
    st->eps_rel = 1e-3;
    st->eps_prim_inf = 1e-4;
    st->eps_dual_inf = 1e-4;
    st->check_termination = 25;
    st->check_dualgap = 1;
    st->time_limit = 1e10;
    st->delta = 1e-6;
    st->polish_refine_iter = 3;
}

EXPORT OSQPInt osqp_cleanup(OSQPSolver *s);

EXPORT OSQPInt osqp_setup(OSQPSolver **solverp, const OSQPCscMatrix *P, const OSQPFloat *q, const OSQPCscMatrix *A,
                          const OSQPFloat *l, const OSQPFloat *u, OSQPInt m, OSQPInt n, const OSQPSettings *settings)
{
    double t0 = now_seconds();
    if (!solverp) return 1;
    *solverp = NULL;
    if (!P || !A || !settings || n <= 0 || m < 0 || P->n != n || P->m != n || A->m != m || A->n != n) return 1;
    if (n > 20000) return 2;
    if (settings->rho <= 0.0 || settings->sigma <= 0.0 || settings->alpha <= 0.0 || settings->alpha >= 2.0
        || settings->max_iter <= 0 || settings->eps_abs < 0.0 || settings->eps_rel < 0.0) return 1;

    OSQPSolver *s = calloc(1, sizeof(OSQPSolver));
    s->settings = malloc(sizeof(OSQPSettings));
    memcpy(s->settings, settings, sizeof(OSQPSettings));
    s->info = calloc(1, sizeof(OSQPInfo));
    s->solution = calloc(1, sizeof(OSQPSolution));
    OSQPWorkspace *w = calloc(1, sizeof(OSQPWorkspace));
    s->work = w;
    int mm = m > 0 ? m : 1;
    w->n = n;
    w->m = m;
    w->q = calloc((size_t)n, sizeof(double));
    w->l = calloc((size_t)mm, sizeof(double));
    w->u = calloc((size_t)mm, sizeof(double));
    w->D = calloc((size_t)n, sizeof(double));
    w->E = calloc((size_t)mm, sizeof(double));
    w->rho_vec = calloc((size_t)mm, sizeof(double));
    w->x = calloc((size_t)n, sizeof(double));
    w->x_prev = calloc((size_t)n, sizeof(double));
    w->xt = calloc((size_t)n, sizeof(double));
    w->rhs = calloc((size_t)n, sizeof(double));
    w->tmp_n = calloc((size_t)n, sizeof(double));
    w->z = calloc((size_t)mm, sizeof(double));
    w->z_prev = calloc((size_t)mm, sizeof(double));
    w->zt = calloc((size_t)mm, sizeof(double));
    w->y = calloc((size_t)mm, sizeof(double));
    w->y_prev = calloc((size_t)mm, sizeof(double));
    w->tmp_m = calloc((size_t)mm, sizeof(double));
    s->solution->x = calloc((size_t)n, sizeof(double));
    s->solution->y = calloc((size_t)mm, sizeof(double));
    s->solution->prim_inf_cert = calloc((size_t)mm, sizeof(double));
    s->solution->dual_inf_cert = calloc((size_t)n, sizeof(double));

    /* P: upper triangle in CSC, expanded to both triangles. */
    int pnnz = P->p[n], full = 0;
    w->Pp = calloc((size_t)n + 1, sizeof(int));
    for (int j = 0; j < n; j++)
        for (int k = P->p[j]; k < P->p[j + 1]; k++) {
            int r = P->i[k];
            if (r > j || r < 0) { osqp_cleanup(s); return 3; }
            w->Pp[j + 1]++;
            if (r != j) w->Pp[r + 1]++;
        }
    for (int j = 0; j < n; j++) w->Pp[j + 1] += w->Pp[j];
    full = w->Pp[n];
    w->Pi = malloc(sizeof(int) * (size_t)(full > 0 ? full : 1));
    w->Px = malloc(sizeof(double) * (size_t)(full > 0 ? full : 1));
    int *next = malloc(sizeof(int) * (size_t)n);
    for (int j = 0; j < n; j++) next[j] = w->Pp[j];
    for (int j = 0; j < n && pnnz > 0; j++)
        for (int k = P->p[j]; k < P->p[j + 1]; k++) {
            int r = P->i[k];
            w->Pi[next[j]] = r; w->Px[next[j]++] = P->x[k];
            if (r != j) { w->Pi[next[r]] = j; w->Px[next[r]++] = P->x[k]; }
        }
    free(next);
    int annz = A->p[n];
    w->Ap = malloc(sizeof(int) * (size_t)(n + 1));
    w->Ai = malloc(sizeof(int) * (size_t)(annz > 0 ? annz : 1));
    w->Ax = malloc(sizeof(double) * (size_t)(annz > 0 ? annz : 1));
    memcpy(w->Ap, A->p, sizeof(int) * (size_t)(n + 1));
    for (int k = 0; k < annz; k++) {
        if (A->i[k] < 0 || A->i[k] >= m) { osqp_cleanup(s); return 1; }
        w->Ai[k] = A->i[k];
        w->Ax[k] = A->x[k];
    }
    for (int j = 0; j < n; j++) w->q[j] = q ? q[j] : 0.0;
    for (int i = 0; i < m; i++) {
        w->l[i] = dmax(-OSQP_INF, dmin(OSQP_INF, l[i]));
        w->u[i] = dmax(-OSQP_INF, dmin(OSQP_INF, u[i]));
        if (w->l[i] > w->u[i]) { osqp_cleanup(s); return 1; }
    }
    ruiz_scale(s);
    build_rows(w);
    order_and_profile(w);
    set_rho_vector(s, s->settings->rho);
    if (factor(w, s->settings->sigma, w->rho_vec, NULL) != 0) { osqp_cleanup(s); return 4; }
    s->info->rho_estimate = s->settings->rho;
    strcpy(s->info->status, "unsolved");
    s->info->status_val = UNSOLVED;
    s->info->setup_time = now_seconds() - t0;
    *solverp = s;
    return 0;
}

EXPORT OSQPInt osqp_warm_start(OSQPSolver *s, const OSQPFloat *x, const OSQPFloat *y)
{
    if (!s || !s->work) return 1;
    OSQPWorkspace *w = s->work;
    if (x) {
        for (int j = 0; j < w->n; j++) w->x[j] = x[j] / w->D[j];
        a_mul(w, w->x, w->z);
        w->has_warm_x = 1;
    }
    if (y) {
        for (int i = 0; i < w->m; i++) w->y[i] = y[i] * w->c / w->E[i];
        w->has_warm_y = 1;
    }
    return 0;
}

/* Unscaled residuals and objective of the current iterate. */
typedef struct { double prim, dual, eps_prim, eps_dual, obj, gap, eps_gap; } Residuals;

static Residuals residuals(OSQPSolver *s, const double *x, const double *z, const double *y)
{
    OSQPWorkspace *w = s->work;
    int n = w->n, m = w->m;
    Residuals r;
    double *ax = w->tmp_m, *px = malloc(sizeof(double) * (size_t)n), *aty = malloc(sizeof(double) * (size_t)n);
    a_mul(w, x, ax);
    p_mul(w, x, px);
    at_mul(w, y, aty);
    double prim = 0, axn = 0, zn = 0;
    for (int i = 0; i < m; i++) {
        double e = 1.0 / w->E[i];
        prim = dmax(prim, fabs((ax[i] - z[i]) * e));
        axn = dmax(axn, fabs(ax[i] * e));
        zn = dmax(zn, fabs(z[i] * e));
    }
    double dual = 0, pxn = 0, atyn = 0, qn = 0, xpx = 0, qx = 0, sup = 0;
    for (int j = 0; j < n; j++) {
        double d = 1.0 / (w->D[j] * w->c);
        dual = dmax(dual, fabs((px[j] + w->q[j] + aty[j]) * d));
        pxn = dmax(pxn, fabs(px[j] * d));
        atyn = dmax(atyn, fabs(aty[j] * d));
        qn = dmax(qn, fabs(w->q[j] * d));
        xpx += x[j] * px[j];
        qx += w->q[j] * x[j];
    }
    for (int i = 0; i < m; i++) {
        if (y[i] > 0 && w->u[i] < OSQP_INF) sup += w->u[i] * y[i];
        if (y[i] < 0 && w->l[i] > -OSQP_INF) sup += w->l[i] * y[i];
    }
    r.prim = prim;
    r.dual = dual;
    r.eps_prim = s->settings->eps_abs + s->settings->eps_rel * dmax(axn, zn);
    r.eps_dual = s->settings->eps_abs + s->settings->eps_rel * dmax(pxn, dmax(atyn, qn));
    r.obj = (0.5 * xpx + qx) / w->c;
    r.gap = fabs(xpx + qx + sup) / w->c;
    r.eps_gap = s->settings->eps_abs + s->settings->eps_rel * dmax(fabs(xpx / w->c), dmax(fabs(qx / w->c), fabs(sup / w->c)));
    free(px);
    free(aty);
    return r;
}

static int primal_infeasible(OSQPSolver *s, const double *dy)
{
    OSQPWorkspace *w = s->work;
    double eps = s->settings->eps_prim_inf, norm = 0, sup = 0, atn = 0;
    double *aty = malloc(sizeof(double) * (size_t)w->n);
    for (int i = 0; i < w->m; i++) norm = dmax(norm, fabs(dy[i] * w->E[i]));
    if (norm < 1e-12) { free(aty); return 0; }
    for (int i = 0; i < w->m; i++) {
        double d = dy[i];
        if (d > 0) { if (w->u[i] >= OSQP_INF) { if (d * w->E[i] > eps * norm) { free(aty); return 0; } } else sup += w->u[i] * d; }
        if (d < 0) { if (w->l[i] <= -OSQP_INF) { if (-d * w->E[i] > eps * norm) { free(aty); return 0; } } else sup += w->l[i] * d; }
    }
    at_mul(w, dy, aty);
    for (int j = 0; j < w->n; j++) atn = dmax(atn, fabs(aty[j] / w->D[j]));
    free(aty);
    return atn <= eps * norm && sup < -eps * norm;
}

static int dual_infeasible(OSQPSolver *s, const double *dx)
{
    OSQPWorkspace *w = s->work;
    double eps = s->settings->eps_dual_inf, norm = 0, qdx = 0;
    for (int j = 0; j < w->n; j++) norm = dmax(norm, fabs(dx[j] * w->D[j]));
    if (norm < 1e-12) return 0;
    for (int j = 0; j < w->n; j++) qdx += w->q[j] * dx[j];
    if (qdx / w->c >= -eps * norm) return 0;
    double *pdx = malloc(sizeof(double) * (size_t)w->n), *adx = malloc(sizeof(double) * (size_t)(w->m > 0 ? w->m : 1));
    p_mul(w, dx, pdx);
    int ok = 1;
    for (int j = 0; j < w->n && ok; j++) if (fabs(pdx[j] / (w->D[j] * w->c)) > eps * norm) ok = 0;
    a_mul(w, dx, adx);
    for (int i = 0; i < w->m && ok; i++) {
        double v = adx[i] / w->E[i];
        if (w->u[i] < OSQP_INF && v > eps * norm) ok = 0;
        if (w->l[i] > -OSQP_INF && v < -eps * norm) ok = 0;
    }
    free(pdx);
    free(adx);
    return ok;
}

static void set_status(OSQPInfo *info, int status)
{
    static const char *names[] = { "", "solved", "solved inaccurate", "primal infeasible",
        "primal infeasible inaccurate", "dual infeasible", "dual infeasible inaccurate",
        "maximum iterations reached", "run time limit reached", "problem non convex", "interrupted",
        "unsolved" };
    info->status_val = status;
    strncpy(info->status, names[status], sizeof(info->status) - 1);
}

/* Active-set polishing: solves the equality-constrained QP on the active rows (regularised by delta). */
static void polish(OSQPSolver *s, Residuals *best)
{
    OSQPWorkspace *w = s->work;
    int n = w->n, m = w->m;
    double delta = s->settings->delta > 0 ? s->settings->delta : 1e-6;
    int *mask = calloc((size_t)(m > 0 ? m : 1), sizeof(int));
    double *b = calloc((size_t)(m > 0 ? m : 1), sizeof(double)), *wt = calloc((size_t)(m > 0 ? m : 1), sizeof(double));
    int active = 0;
    for (int i = 0; i < m; i++) {
        if (w->z[i] - w->l[i] < -w->y[i]) { mask[i] = 1; b[i] = w->l[i]; active++; }
        else if (w->u[i] - w->z[i] < w->y[i]) { mask[i] = 1; b[i] = w->u[i]; active++; }
        wt[i] = 1.0 / delta;
    }
    double *x = calloc((size_t)n, sizeof(double)), *r = calloc((size_t)n, sizeof(double));
    double *ax = calloc((size_t)(m > 0 ? m : 1), sizeof(double)), *px = calloc((size_t)n, sizeof(double));
    double *y = calloc((size_t)(m > 0 ? m : 1), sizeof(double)), *z = calloc((size_t)(m > 0 ? m : 1), sizeof(double));
    int ok = 1;
    memcpy(x, w->x, sizeof(double) * (size_t)n);
    for (int i = 0; i < m; i++) y[i] = mask[i] ? w->y[i] : 0.0;
    double *r2 = calloc((size_t)(m > 0 ? m : 1), sizeof(double));
    /* Primal-dual active-set rounds: a constraint the polished point violates joins the active set, one
       whose multiplier has the wrong sign leaves it, and the system is solved again. */
    for (int round = 0; round < 25 && ok; round++) {
        if (factor(w, delta, wt, mask) != 0) { ok = 0; break; }
        /* Iterative refinement of the unregularised KKT system [P A'; A 0][x; y] = [-q; b] on the active
           rows, each correction solved with the regularised factor (P + dI + A_act' A_act / d). */
        for (int pass = 0; pass <= s->settings->polish_refine_iter + 10; pass++) {
            p_mul(w, x, px);
            at_mul(w, y, r);
            a_mul(w, x, ax);
            for (int i = 0; i < m; i++) r2[i] = mask[i] ? b[i] - ax[i] : 0.0;
            for (int j = 0; j < n; j++) r[j] = -w->q[j] - px[j] - r[j];
            for (int i = 0; i < m; i++) ax[i] = r2[i] / delta;
            at_mul(w, ax, px);
            for (int j = 0; j < n; j++) r[j] += px[j];
            cholesky_solve(w, r);
            for (int j = 0; j < n; j++) x[j] += r[j];
            a_mul(w, r, ax);
            for (int i = 0; i < m; i++) if (mask[i]) y[i] += (ax[i] - r2[i]) / delta;
        }
        a_mul(w, x, ax);
        int changed = 0;
        for (int i = 0; i < m; i++) {
            double tol = 1e-9 * (1.0 + fabs(ax[i]));
            if (!mask[i]) {
                if (ax[i] < w->l[i] - tol) { mask[i] = 1; b[i] = w->l[i]; y[i] = 0.0; changed++; active++; }
                else if (ax[i] > w->u[i] + tol) { mask[i] = 1; b[i] = w->u[i]; y[i] = 0.0; changed++; active++; }
            } else if (w->l[i] < w->u[i] &&
                       ((b[i] == w->u[i] && y[i] < -1e-9) || (b[i] == w->l[i] && y[i] > 1e-9))) {
                /* A multiplier of the wrong sign: the bound holds the point back, so release it. */
                mask[i] = 0; y[i] = 0.0; changed++; active--;
            }
        }
        if (changed == 0) break;
    }
    free(r2);
    if (ok) {
        a_mul(w, x, ax);
        for (int i = 0; i < m; i++) z[i] = dmin(dmax(ax[i], w->l[i]), w->u[i]);
        Residuals pr = residuals(s, x, z, y);
        int better = pr.prim <= dmax(best->prim, pr.eps_prim) * 1.0000001 && pr.dual <= dmax(best->dual, pr.eps_dual) * 1.0000001;
        /* A stationary point of the wrong active set is not optimal: every multiplier must have the
           sign of its bound. */
        double ymax = 0.0;
        for (int i = 0; i < m; i++) ymax = dmax(ymax, fabs(y[i]));
        /* The active rows must also hold as equalities: an inconsistent active set leaves a residual. */
        if (pr.prim > 1e-3 * pr.eps_prim || pr.dual > 1e-3 * pr.eps_dual) better = 0;
        for (int i = 0; i < m && better; i++) {
            if (!mask[i] || w->l[i] == w->u[i]) continue;
            double tol = 1e-7 * (1.0 + ymax);
            if ((b[i] == w->u[i] && y[i] < -tol) || (b[i] == w->l[i] && y[i] > tol)) better = 0;
        }
        if (better && isfinite(pr.obj)) {
            memcpy(w->x, x, sizeof(double) * (size_t)n);
            memcpy(w->z, z, sizeof(double) * (size_t)(m));
            memcpy(w->y, y, sizeof(double) * (size_t)(m));
            *best = pr;
            s->info->status_polish = 1;
        } else {
            s->info->status_polish = -1;
        }
    } else {
        s->info->status_polish = -1;
    }
    /* Restore the ADMM factorisation for later solves. */
    factor(w, s->settings->sigma, w->rho_vec, NULL);
    free(mask); free(b); free(wt); free(x); free(r); free(ax); free(px); free(y); free(z);
}

EXPORT OSQPInt osqp_solve(OSQPSolver *s)
{
    if (!s || !s->work) return 1;
    double t0 = now_seconds();
    OSQPSettings *st = s->settings;
    OSQPWorkspace *w = s->work;
    OSQPInfo *info = s->info;
    int n = w->n, m = w->m;
    if (!st->warm_starting || !w->has_warm_x) { memset(w->x, 0, sizeof(double) * (size_t)n); memset(w->z, 0, sizeof(double) * (size_t)(m)); }
    if (!st->warm_starting || !w->has_warm_y) memset(w->y, 0, sizeof(double) * (size_t)(m));
    double rho = info->rho_estimate > 0 ? info->rho_estimate : st->rho;
    int check_every = st->check_termination > 0 ? st->check_termination : 25;
    int rho_interval = st->adaptive_rho_interval > 0 ? st->adaptive_rho_interval : check_every;
    int status = MAX_ITER_REACHED, iter = 0;
    Residuals res = residuals(s, w->x, w->z, w->y);
    double alpha = st->alpha, sigma = st->sigma;
    info->rho_updates = 0;
    info->status_polish = 0;

    for (iter = 1; iter <= st->max_iter; iter++) {
        memcpy(w->x_prev, w->x, sizeof(double) * (size_t)n);
        memcpy(w->z_prev, w->z, sizeof(double) * (size_t)m);
        memcpy(w->y_prev, w->y, sizeof(double) * (size_t)m);
        /* x~ = (P + sigma I + A' R A)^-1 (sigma x - q + A'(R z - y)) */
        for (int i = 0; i < m; i++) w->tmp_m[i] = w->rho_vec[i] * w->z[i] - w->y[i];
        at_mul(w, w->tmp_m, w->rhs);
        for (int j = 0; j < n; j++) w->rhs[j] += sigma * w->x[j] - w->q[j];
        cholesky_solve(w, w->rhs);
        memcpy(w->xt, w->rhs, sizeof(double) * (size_t)n);
        a_mul(w, w->xt, w->zt);
        for (int j = 0; j < n; j++) w->x[j] = alpha * w->xt[j] + (1.0 - alpha) * w->x_prev[j];
        for (int i = 0; i < m; i++) {
            double relaxed = alpha * w->zt[i] + (1.0 - alpha) * w->z_prev[i];
            double zn = dmin(dmax(relaxed + w->y[i] / w->rho_vec[i], w->l[i]), w->u[i]);
            w->y[i] += w->rho_vec[i] * (relaxed - zn);
            w->z[i] = zn;
        }
        int check = (iter % check_every == 0) || iter == st->max_iter;
        if (!check) continue;
        res = residuals(s, w->x, w->z, w->y);
        int gap_ok = !st->check_dualgap || res.gap <= res.eps_gap;
        if (res.prim <= res.eps_prim && res.dual <= res.eps_dual && gap_ok) { status = SOLVED; break; }
        for (int i = 0; i < m; i++) w->tmp_m[i] = w->y[i] - w->y_prev[i];
        if (m > 0 && primal_infeasible(s, w->tmp_m)) { status = PRIMAL_INFEASIBLE; break; }
        for (int j = 0; j < n; j++) w->rhs[j] = w->x[j] - w->x_prev[j];
        if (dual_infeasible(s, w->rhs)) { status = DUAL_INFEASIBLE; break; }
        if (st->time_limit > 0 && now_seconds() - t0 >= st->time_limit) { status = TIME_LIMIT_REACHED; break; }
        if (st->adaptive_rho && iter % rho_interval == 0) {
            /* Scaled residual ratio decides the new step size. */
            double *ax = malloc(sizeof(double) * (size_t)(m > 0 ? m : 1)), *px = malloc(sizeof(double) * (size_t)n), *aty = malloc(sizeof(double) * (size_t)n);
            a_mul(w, w->x, ax); p_mul(w, w->x, px); at_mul(w, w->y, aty);
            double rp = 0, rd = 0, np = 1e-10, nd = 1e-10;
            for (int i = 0; i < m; i++) { rp = dmax(rp, fabs(ax[i] - w->z[i])); np = dmax(np, dmax(fabs(ax[i]), fabs(w->z[i]))); }
            for (int j = 0; j < n; j++) { rd = dmax(rd, fabs(px[j] + w->q[j] + aty[j])); nd = dmax(nd, dmax(fabs(px[j]), dmax(fabs(aty[j]), fabs(w->q[j])))); }
            free(ax); free(px); free(aty);
            double rho_new = rho * sqrt((rp / np) / (rd / nd + 1e-10));
            rho_new = dmin(dmax(rho_new, 1e-6), 1e6);
            double tol = st->adaptive_rho_tolerance > 1 ? st->adaptive_rho_tolerance : 5.0;
            if (rho_new > rho * tol || rho_new < rho / tol) {
                rho = rho_new;
                set_rho_vector(s, rho);
                if (factor(w, sigma, w->rho_vec, NULL) != 0) { status = UNSOLVED; break; }
                info->rho_updates++;
            }
        }
    }
    if (iter > st->max_iter) iter = st->max_iter;
    if (status == MAX_ITER_REACHED || status == TIME_LIMIT_REACHED) {
        res = residuals(s, w->x, w->z, w->y);
        if (res.prim <= 10 * res.eps_prim && res.dual <= 10 * res.eps_dual && status == MAX_ITER_REACHED)
            status = SOLVED_INACCURATE;
    }
    info->rho_estimate = rho;
    double tp = now_seconds();
    if (st->polishing && status == SOLVED) polish(s, &res);
    info->polish_time = st->polishing && status == SOLVED ? now_seconds() - tp : 0.0;
    set_status(info, status);
    info->iter = iter;
    info->prim_res = res.prim;
    info->dual_res = res.dual;
    info->duality_gap = res.gap;
    info->obj_val = res.obj;
    info->dual_obj_val = res.obj - res.gap;
    info->rel_kkt_error = dmax(res.prim / dmax(res.eps_prim, 1e-300), res.dual / dmax(res.eps_dual, 1e-300));
    /* On infeasibility the last iterate is kept (finite) and the certificates are filled in. */
    for (int j = 0; j < n; j++) s->solution->x[j] = w->x[j] * w->D[j];
    for (int i = 0; i < m; i++) s->solution->y[i] = w->y[i] * w->E[i] / w->c;
    if (status == PRIMAL_INFEASIBLE)
        for (int i = 0; i < m; i++) s->solution->prim_inf_cert[i] = (w->y[i] - w->y_prev[i]) * w->E[i];
    if (status == DUAL_INFEASIBLE)
        for (int j = 0; j < n; j++) s->solution->dual_inf_cert[j] = (w->x[j] - w->x_prev[j]) * w->D[j];
    w->has_warm_x = 1;
    w->has_warm_y = 1;
    info->solve_time = now_seconds() - t0;
    info->run_time = info->setup_time + info->solve_time;
    info->update_time = 0.0;
    return 0;
}

EXPORT OSQPInt osqp_cleanup(OSQPSolver *s)
{
    if (!s) return 0;
    OSQPWorkspace *w = s->work;
    if (w) {
        free(w->Pp); free(w->Pi); free(w->Px); free(w->L); free(w->perm); free(w->first); free(w->start); free(w->work_n); free(w->q); free(w->l); free(w->u); free(w->D); free(w->E); free(w->rho_vec);
        free(w->x); free(w->x_prev); free(w->xt); free(w->rhs); free(w->tmp_n); free(w->z); free(w->z_prev);
        free(w->zt); free(w->y); free(w->y_prev); free(w->tmp_m); free(w->Ap); free(w->Ai); free(w->Ax);
        free(w->Rp); free(w->Rj); free(w->Rx);
        free(w);
    }
    if (s->solution) {
        free(s->solution->x); free(s->solution->y); free(s->solution->prim_inf_cert); free(s->solution->dual_inf_cert);
        free(s->solution);
    }
    free(s->info);
    free(s->settings);
    free(s);
    return 0;
}
